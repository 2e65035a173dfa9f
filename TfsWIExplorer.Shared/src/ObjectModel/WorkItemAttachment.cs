/*
 * Holds the metadata of one work item attachment as plain fields behind properties that a property
 * grid shows under a single category. WorkItemService.FillWorkItem creates one instance per TFS
 * attachment, sets every property from it, and adds the instance to the work item's attachment
 * list. Nothing is validated or derived, so each getter returns exactly what was last set.
 */
using System;
using System.ComponentModel;
using TfsWIExplorer.Shared.CustomProperties;

namespace TfsWIExplorer.Shared.ObjectModel
{
    /// <summary>
    /// Read-only snapshot of an attachment's metadata, filled by WorkItemService. All values are
    /// nullable so an empty instance shows blanks.
    /// </summary>
    public class WorkItemAttachment : ICustomPropertiesProvider
    {
        /// <summary>
        /// The local and UTC forms of each time are stored separately. Nothing here converts
        /// between them, so each pair is only as consistent as the values copied in.
        /// </summary>
        private System.Nullable<DateTime> _attachedTime;
        private System.Nullable<DateTime> _attachedTimeUtc;
        private string _comment;
        private System.Nullable<DateTime> _creationTime;
        private System.Nullable<DateTime> _creationTimeUtc;
        private string _extension;
        private System.Nullable<DateTime> _lastWriteTime;
        private System.Nullable<DateTime> _lastWriteTimeUtc;
        /// <summary>
        /// Holds the size copied from the TFS attachment, and stays null until it is set.
        /// </summary>
        private System.Nullable<long> _length;
        private string _name;
        private Uri _uri;

        /// <summary>
        /// The parameterless constructor lets FillWorkItem create an empty instance and then set
        /// each property one at a time.
        /// </summary>
        public WorkItemAttachment()
        {
        }

        /// <summary>
        /// Every property is marked read-only for property grid display, although the setters stay
        /// public for filling.
        /// </summary>
        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public System.Nullable<DateTime> AttachedTime { get { return _attachedTime; } set { _attachedTime = value; } }

        /// <summary>
        /// The attribute order here differs from the neighbouring properties, but it has no effect
        /// because the attributes are read as a set.
        /// </summary>
        [Category("Work Item Attachment")]
        [ReadOnly(true)]
        public System.Nullable<DateTime> AttachedTimeUtc { get { return _attachedTimeUtc; } set { _attachedTimeUtc = value; } }

        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public string Comment { get { return _comment; } set { _comment = value; } }

        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public System.Nullable<DateTime> CreationTime { get { return _creationTime; } set { _creationTime = value; } }

        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public System.Nullable<DateTime> CreationTimeUtc { get { return _creationTimeUtc; } set { _creationTimeUtc = value; } }

        /// <summary>
        /// The extension is copied from the TFS attachment as is, with no check that it matches
        /// Name.
        /// </summary>
        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public string Extension { get { return _extension; } set { _extension = value; } }

        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public System.Nullable<DateTime> LastWriteTime { get { return _lastWriteTime; } set { _lastWriteTime = value; } }

        [Category("Work Item Attachment")]
        [ReadOnly(true)]
        public System.Nullable<DateTime> LastWriteTimeUtc { get { return _lastWriteTimeUtc; } set { _lastWriteTimeUtc = value; } }

        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public System.Nullable<long> Length { get { return _length; } set { _length = value; } }

        [Category("Work Item Attachment")]
        [ReadOnly(true)]
        public string Name { get { return _name; } set { _name = value; } }
        
        [ReadOnly(true)]
        [Category("Work Item Attachment")]
        public Uri Uri { get { return _uri; } set { _uri = value; } }
       
        #region ICustomPropertiesProvider Members

        public CustomPropertyContainer GetCustomPropertyContainer()
        {
            // Returns null, so attachments have no custom property container.
            return null;
        }

        #endregion
    }
}
