using System;
using System.ComponentModel;
using System.Xml.Serialization;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// A configured Team Foundation Project; _Uri holds the project's URI as a string for the
    /// serializer, Uri reads it.
    /// </summary>
    [Serializable]
    public class TfsProject : ICustomPropertiesProvider
    {
        public TfsProject()
        {
        }

        [ReadOnly(true)]
        [Category("Team Foundation Project")]
        public string ServerUrl { get; set; }

        [ReadOnly(true)]
        [Category("Team Foundation Project")]
        public string ProjectName { get; set; }

        [Browsable(false)]
        public string _Uri { get; set; }

        [XmlIgnore]
        [Category("Team Foundation Project")]
        public Uri Uri
        {
            get
            {
                return new Uri(_Uri);
            }
        }

        [Category("Team Foundation Project")]
        public string TemplatePath { get; set; }

        /// <summary>
        /// Returns the project with the given URI on any of the servers, or null.
        /// </summary>
        public static TfsProject FindProject(TfsServer[] tfsServers, Uri uri)
        {
            foreach (TfsServer tfsServer in tfsServers)
            {
                TfsProject tfsProject = tfsServer.Projects.Find(p => p.Uri == uri);
                if (null != tfsProject)
                    return tfsProject;
            }
            return null;
        }

        #region ICustomPropertiesProvider Members

        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            // Returns null, so the grid shows the project's own properties.
            return null;
        }

        #endregion
    }
}
