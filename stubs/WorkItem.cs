// Stand-in for the TFS client library's WorkItem, Field, Attachment and link classes: a work item as
// read from the server's state file, with its unsaved edits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItem
    {
        private readonly WorkItemStore _store;

        internal WorkItem(WorkItemStore store, FieldDefinitionCollection definitions, XElement element)
        {
            _store = store;
            Fields = new FieldCollection();
            foreach (FieldDefinition definition in definitions)
                Fields.Add(new Field(definition, WorkItemStore.ReadValue(element, definition)));
            Attachments = element.Elements("attachment").Select(e => new Attachment(e)).ToList();
            Links = element.Elements("link").Select(e => Link.Read(e)).ToList();
        }

        public int Id { get { return (int)Fields["System.Id"].Value; } }
        public string Title { get { return (string)Fields["System.Title"].Value; } }
        public int Rev { get { return (int)Fields["System.Rev"].Value; } }
        public FieldCollection Fields { get; private set; }
        public List<Attachment> Attachments { get; private set; }
        public List<Link> Links { get; private set; }

        /// <summary>
        /// The whole item is read at once, so there is nothing more to load.
        /// </summary>
        public void Open()
        {
        }

        /// <summary>
        /// False when a required field is empty or a field holds a value its definition does not allow.
        /// </summary>
        public bool IsValid()
        {
            foreach (Field field in Fields)
            {
                string text = Convert.ToString(field.Value, CultureInfo.InvariantCulture);
                if (text.Length == 0 ? field.FieldDefinition.IsRequired : (field.AllowedValues.Count > 0 && !field.AllowedValues.Contains(text)))
                    return false;
            }
            return true;
        }

        public void Reset()
        {
            foreach (Field field in Fields)
                field.Value = field.OriginalValue;
        }

        /// <summary>
        /// Writes the edits to the server as the next revision; an item without edits is left as it is.
        /// </summary>
        public void Save()
        {
            if (!Fields.Any(f => !Equals(f.Value, f.OriginalValue)))
                return;

            _store.Save(this);
            foreach (Field field in Fields)
                field.OriginalValue = field.Value;
        }
    }

    public class Field
    {
        private object _value;

        internal Field(FieldDefinition definition, object value)
        {
            FieldDefinition = definition;
            _value = OriginalValue = value;
        }

        public FieldDefinition FieldDefinition { get; private set; }
        public string Name { get { return FieldDefinition.Name; } }
        public bool IsComputed { get { return FieldDefinition.IsComputed; } }
        public bool IsEditable { get { return !FieldDefinition.IsComputed; } }
        public List<string> AllowedValues { get { return FieldDefinition.AllowedValues; } }
        internal object OriginalValue { get; set; }

        /// <summary>
        /// Values are held as the definition's type; an empty value is null.
        /// </summary>
        public object Value
        {
            get { return _value; }
            set { _value = (value == null || value as string == "") ? null : Convert.ChangeType(value, FieldDefinition.SystemType, CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// Fields found by display name or by reference name.
    /// </summary>
    public class FieldCollection : List<Field>
    {
        public Field this[string name]
        {
            get
            {
                Field field = Find(f => f.Name == name || f.FieldDefinition.ReferenceName == name);
                if (field == null)
                    throw new ArgumentException("Field " + name + " does not exist.");
                return field;
            }
        }
    }

    /// <summary>
    /// An attachment's metadata; its times are kept in UTC on the server and shown here in local time too.
    /// </summary>
    public class Attachment
    {
        internal Attachment(XElement element)
        {
            Name = (string)element.Attribute("name");
            Comment = (string)element.Attribute("comment");
            Length = (long)element.Attribute("length");
            Uri = new Uri((string)element.Attribute("uri"));
            AttachedTimeUtc = ((DateTime)element.Attribute("attached")).ToUniversalTime();
            CreationTimeUtc = ((DateTime)element.Attribute("created")).ToUniversalTime();
            LastWriteTimeUtc = ((DateTime)element.Attribute("written")).ToUniversalTime();
        }

        public string Name { get; private set; }
        public string Comment { get; private set; }
        public long Length { get; private set; }
        public Uri Uri { get; private set; }
        public string Extension { get { return Path.GetExtension(Name); } }
        public DateTime AttachedTimeUtc { get; private set; }
        public DateTime CreationTimeUtc { get; private set; }
        public DateTime LastWriteTimeUtc { get; private set; }
        public DateTime AttachedTime { get { return AttachedTimeUtc.ToLocalTime(); } }
        public DateTime CreationTime { get { return CreationTimeUtc.ToLocalTime(); } }
        public DateTime LastWriteTime { get { return LastWriteTimeUtc.ToLocalTime(); } }
    }

    public class Link
    {
        public string Comment { get; private set; }

        internal static Link Read(XElement element)
        {
            Link link;
            switch ((string)element.Attribute("kind"))
            {
                case "related": link = new RelatedLink { RelatedWorkItemId = (int)element.Attribute("target") }; break;
                case "external": link = new ExternalLink { LinkedArtifactUri = (string)element.Attribute("uri") }; break;
                case "hyperlink": link = new Hyperlink { Location = (string)element.Attribute("location") }; break;
                default: link = new Link(); break;
            }
            link.Comment = (string)element.Attribute("comment");
            return link;
        }
    }

    public class RelatedLink : Link
    {
        public int RelatedWorkItemId { get; internal set; }
    }

    public class ExternalLink : Link
    {
        public string LinkedArtifactUri { get; internal set; }
    }

    public class Hyperlink : Link
    {
        public string Location { get; internal set; }
    }
}
