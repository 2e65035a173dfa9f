using System.Collections.Generic;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// A work item as WorkItemService last read it, keyed by field name; its fields are shown and
    /// edited through a custom property container.
    /// </summary>
    public class WorkItem : ICustomPropertiesProvider
    {
        private readonly Dictionary<string, WorkItemField> _workItemFields = new Dictionary<string, WorkItemField>();
        private readonly List<WorkItemAttachment> _workItemAttachments = new List<WorkItemAttachment>();
        private readonly List<WorkItemLink> _workItemLinks = new List<WorkItemLink>();

        public WorkItem()
        {
        }

        public int ID { get; set; }
        public string Title { get; set; }
        public int Rev { get; set; }

        public Dictionary<string, WorkItemField> WorkItemFields { get { return _workItemFields; } }
        public List<WorkItemAttachment> WorkItemAttachments { get { return _workItemAttachments; } }
        public List<WorkItemLink> WorkItemLinks { get { return _workItemLinks; } }

        /// <summary>
        /// One property per field, read and written through the field itself.
        /// </summary>
        public static CustomPropertyContainer GetCustomPropertyContainer(IEnumerable<WorkItemField> workItemFields)
        {
            CustomPropertyContainer container = new CustomPropertyContainer();
            foreach (WorkItemField field in workItemFields)
                container.Add(field.Name, field.Description, field.Type, field.Readonly, field);
            return container;
        }

        #region ICustomPropertiesProvider Members

        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            return GetCustomPropertyContainer(_workItemFields.Values);
        }

        #endregion
    }
}
