// Stand-in for the TFS client library's WorkItemStore, Project and FieldDefinition: every read loads
// the server's state file afresh and a save writes it back, so several clients see each other's saves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        public WorkItemStore(TeamFoundationServer teamFoundationServer)
        {
            TeamFoundationServer = teamFoundationServer;
        }

        public TeamFoundationServer TeamFoundationServer { get; private set; }

        public List<Project> Projects
        {
            get { return Load().Root.Elements("project").Select(e => new Project((string)e.Attribute("name"), new Uri((string)e.Attribute("uri")))).ToList(); }
        }

        public FieldDefinitionCollection FieldDefinitions
        {
            get { return ReadFieldDefinitions(Load()); }
        }

        /// <summary>
        /// Returns a plain list and evaluates the query in the client, whereas the real store
        /// returns a WorkItemCollection and has the server run the query.
        /// </summary>
        public List<WorkItem> Query(string wiql, IDictionary parameters)
        {
            XDocument document = Load();
            FieldDefinitionCollection definitions = ReadFieldDefinitions(document);
            List<WorkItem> workItems = document.Root.Elements("workitem").Select(e => new WorkItem(this, definitions, e)).ToList();
            return new Wiql(wiql, parameters, definitions).Run(workItems);
        }

        public WorkItem GetWorkItem(int id)
        {
            XDocument document = Load();
            return new WorkItem(this, ReadFieldDefinitions(document), FindWorkItemElement(document, id));
        }

        internal void Save(WorkItem workItem)
        {
            XDocument document = Load();
            XElement element = FindWorkItemElement(document, workItem.Id);
            if ((int)element.Attribute("System.Rev") != workItem.Rev)
                throw new InvalidOperationException("Work item " + workItem.Id + " was changed by another user.");

            workItem.Fields["System.Rev"].Value = workItem.Rev + 1;
            foreach (Field field in workItem.Fields)
                element.SetAttributeValue(field.FieldDefinition.ReferenceName, Convert.ToString(field.Value, CultureInfo.InvariantCulture));
            document.Save(TeamFoundationServer.DataFile);
        }

        internal static object ReadValue(XElement element, FieldDefinition definition)
        {
            string text = (string)element.Attribute(definition.ReferenceName);
            return string.IsNullOrEmpty(text) ? null : Convert.ChangeType(text, definition.SystemType, CultureInfo.InvariantCulture);
        }

        private XDocument Load()
        {
            return XDocument.Load(TeamFoundationServer.DataFile);
        }

        private static FieldDefinitionCollection ReadFieldDefinitions(XDocument document)
        {
            FieldDefinitionCollection definitions = new FieldDefinitionCollection();
            foreach (XElement e in document.Root.Elements("field"))
                definitions.Add(new FieldDefinition((string)e.Attribute("name"), (string)e.Attribute("reference"), Type.GetType("System." + (string)e.Attribute("type"), true),
                    (bool?)e.Attribute("computed") ?? false, (bool?)e.Attribute("required") ?? false, (string)e.Attribute("help"), e.Elements("allowed").Select(a => a.Value).ToList()));
            return definitions;
        }

        private static XElement FindWorkItemElement(XDocument document, int id)
        {
            XElement element = document.Root.Elements("workitem").FirstOrDefault(e => (int)e.Attribute("System.Id") == id);
            // A missing id throws InvalidOperationException in this stub, whereas the real store
            // throws its own DeniedOrNotExistException.
            if (element == null)
                throw new InvalidOperationException("Work item " + id + " does not exist.");
            return element;
        }
    }

    public class Project
    {
        public Project(string name, Uri uri)
        {
            Name = name;
            Uri = uri;
        }

        public string Name { get; private set; }
        public Uri Uri { get; private set; }
    }

    public class FieldDefinition
    {
        public FieldDefinition(string name, string referenceName, Type systemType, bool isComputed, bool isRequired, string helpText, List<string> allowedValues)
        {
            Name = name;
            ReferenceName = referenceName;
            SystemType = systemType;
            IsComputed = isComputed;
            IsRequired = isRequired;
            HelpText = helpText;
            AllowedValues = allowedValues;
        }

        public string Name { get; private set; }
        public string ReferenceName { get; private set; }
        public Type SystemType { get; private set; }
        public bool IsComputed { get; private set; }
        public bool IsRequired { get; private set; }
        public string HelpText { get; private set; }
        public List<string> AllowedValues { get; private set; }
    }

    /// <summary>
    /// Field definitions found by display name or by reference name, either case.
    /// </summary>
    public class FieldDefinitionCollection : List<FieldDefinition>
    {
        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        public FieldDefinition this[string name]
        {
            get
            {
                FieldDefinition definition = Find(name);
                if (definition == null)
                    throw new ArgumentException("Field " + name + " does not exist.");
                return definition;
            }
        }

        private FieldDefinition Find(string name)
        {
            return Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.ReferenceName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
