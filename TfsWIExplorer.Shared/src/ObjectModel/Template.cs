using System;
using System.ComponentModel;
using System.Collections.Generic;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// A project's template, read from its file by XmlSerializer: a title and the top-level queries.
    /// </summary>
    [Serializable]
    public class Template : IQueryContainer, ICustomPropertiesProvider
    {
        private readonly List<Query> _queries = new List<Query>();

        public Template()
        {
        }

        [Category("Template")]
        public string Title { get; set; }

        [Browsable(false)]
        public List<Query> Queries
        {
            get
            {
                return _queries;
            }
        }

        #region ICustomPropertiesProvider Members

        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            // Returns null, so the grid shows the template's own properties.
            return null;
        }

        #endregion
    }
}
