using System.ComponentModel;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// Read-only snapshot of a link, filled by WorkItemService. ID is the related work item's number,
    /// the external artifact's URI or the hyperlink's location, and null for an unknown link.
    /// </summary>
    public class WorkItemLink : ICustomPropertiesProvider
    {
        public WorkItemLink()
        {
        }

        [ReadOnly(true)]
        [Category("Work Item Link")]
        public WorkItemLinkType LinkType { get; set; }

        [ReadOnly(true)]
        [Category("Work Item Link")]
        public string Comment { get; set; }

        [ReadOnly(true)]
        [Category("Work Item Link")]
        public object ID { get; set; }

        #region ICustomPropertiesProvider Members

        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            // Returns null, so links have no custom property container.
            return null;
        }

        #endregion
    }
}
