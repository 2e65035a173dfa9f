/*
 * Holds the configured TfsServer list; XmlSerializer fills it through the parameterless
 * constructor and the get-only Servers list.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    [Serializable]
    public class TfsConfiguration : ICustomPropertiesProvider
    {
        /// <summary>
        /// Created inline, so Servers is never null.
        /// </summary>
        private readonly List<TfsServer> _servers = new List<TfsServer>();

        public TfsConfiguration()
        {
        }

        [Browsable(false)]
        public List<TfsServer> Servers
        {
            get
            {
                return _servers;
            }
        }

        #region ICustomPropertiesProvider Members

        /// <summary>
        /// Always returns null: a configuration offers no custom properties.
        /// </summary>
        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            return null;
        }

        #endregion
    }
}
