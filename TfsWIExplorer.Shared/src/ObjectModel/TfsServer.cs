using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml.Serialization;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// A configured Team Foundation Server; Projects has only a getter, which the serializer fills.
    /// </summary>
    [Serializable]
    public class TfsServer : ICustomPropertiesProvider
    {
        private readonly List<TfsProject> _projects = new List<TfsProject>();

        public TfsServer()
        {
        }

        [Category("Team Foundation Server")]
        public string HostName { get; set; }

        [Category("Team Foundation Server")]
        public int Port { get; set; }

        [Category("Team Foundation Server")]
        public TfsProtocol Protocol { get; set; }

        [Category("Credentials")]
        public bool UseDefaultCredentials { get; set; }

        [Category("Credentials")]
        public string DomainName { get; set; }

        [Category("Credentials")]
        public string UserName { get; set; }

        [Category("Credentials")]
        [PasswordPropertyText(true)]
        public string Password { get; set; }

        [Browsable(false)]
        public List<TfsProject> Projects
        {
            get
            {
                return _projects;
            }
        }

        /// <summary>
        /// Built from the protocol, host name and port, for example http://tfs:8080/.
        /// </summary>
        [XmlIgnore]
        [Category("Team Foundation Server")]
        public Uri Url
        {
            get
            {
                return new UriBuilder(Protocol.ToString().ToLowerInvariant(), HostName, Port).Uri;
            }
        }

        /// <summary>
        /// Returns the server with the given URL, or null.
        /// </summary>
        public static TfsServer FindServer(TfsServer[] tfsServers, Uri url)
        {
            return Array.Find(tfsServers, s => s.Url == url);
        }

        #region ICustomPropertiesProvider Members

        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            // Returns null, so the grid shows the server's own properties.
            return null;
        }

        #endregion
    }
}
