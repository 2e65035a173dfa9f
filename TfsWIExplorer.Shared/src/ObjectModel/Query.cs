using System;
using System.ComponentModel;
using System.Collections.Generic;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// A query of a template: Execute is its WIQL with ${...} placeholders, Queries run under each
    /// work item it returns.
    /// </summary>
    [Serializable]
    public class Query : IQueryContainer, ICustomPropertiesProvider
    {
        private readonly List<Query> _queries = new List<Query>();

        public Query()
        {
        }

        [Category("Query")]
        public string Title { get; set; }

        [Category("Query")]
        public string Execute { get; set; }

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
            // Returns null, so the grid shows the query's own properties.
            return null;
        }

        #endregion
    }
}
