/*
 * Exercises WorkItemService against the server file and sample template that TestFolder copies
 * into a fresh temporary folder for each test. Listing projects, saving and loading the
 * configuration, reading the template, running queries, and syncing work items are each checked
 * both on good input and on the input that should fail. Query text has three placeholder forms:
 * ${::name} reads a global value, ${n::field} reads a field from depth n of the parent hierarchy,
 * and ${?::field} reads a value chosen by the user. Saving edits the server file, which the tests
 * read back directly to see what was written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using TfsWIExplorer.Shared.CustomProperties;
using TfsWIExplorer.Shared.ObjectModel;
using TfsWIExplorer.Shared.ServiceModel;
using Xunit;

namespace TfsWIExplorer.Tests
{
    public class WorkItemServiceTests : TestFolder
    {
        /// <summary>
        /// An empty hierarchy and an empty set of choices, for queries that need neither.
        /// </summary>
        private static readonly Dictionary<string, object>[] NoFields = new Dictionary<string, object>[0];
        private static readonly Dictionary<string, object> NoChoices = new Dictionary<string, object>();

        private readonly WorkItemService _service = new WorkItemService();
        /// <summary>
        /// The server every test talks to; a host with no data behind it fails.
        /// </summary>
        private readonly TfsServer _server = new TfsServer { HostName = "localhost", Port = 8080, Protocol = TfsProtocol.HTTP, UserName = "alice" };

        /// <summary>
        /// Every access asks the service for the projects again and picks Webshop by name.
        /// </summary>
        private TfsProject Webshop
        {
            get { return _service.GetProjects(_server).First(p => p.ProjectName == "Webshop"); }
        }

        /// <summary>
        /// Only TemplatePath is set on the project passed in; that is all GetProjectTemplate uses
        /// here.
        /// </summary>
        private Query SampleQuery(int index)
        {
            return _service.GetProjectTemplate(_server, new TfsProject { TemplatePath = TemplateFile }).Queries[index];
        }

        /// <summary>
        /// Takes the service as a parameter so the conflict test can read the same item through a
        /// second client; the first sample query returns IDs 1 and 2, so this is item 1.
        /// </summary>
        private WorkItem FirstWorkItem(WorkItemService service)
        {
            return service.ExecuteQuery(_server, Webshop, SampleQuery(0), NoFields, NoChoices)[0];
        }

        /// <summary>
        /// Reloads the server file on every call, so it shows what the last save wrote; First
        /// throws if no element carries that ID.
        /// </summary>
        private XElement ServerWorkItem(int id)
        {
            return XDocument.Load(ServerFile).Root.Elements("workitem").First(e => (int)e.Attribute("System.Id") == id);
        }

        [Fact]
        public void ProjectsAreListedFromTheServerAndAServerWithoutDataFails()
        {
            TfsProject[] projects = _service.GetProjects(_server);

            // Projects come back in the order the server lists them.
            Assert.Equal(new[] { "Webshop", "Payroll" }, projects.Select(p => p.ProjectName));
            Assert.Equal("http://localhost:8080/", projects[0].ServerUrl);
            Assert.Equal(new Uri("vstfs:///Classification/TeamProject/0a6f3c1e-webshop"), projects[0].Uri);
            Assert.Throws<WebException>(() => _service.GetProjects(new TfsServer { HostName = "elsewhere", Port = 8080 }));
        }

        [Fact]
        public void ConfigurationIsSavedAndLoadedBack()
        {
            // Each test starts from a fresh folder, so nothing has been saved yet.
            Assert.Empty(_service.LoadTfsConfiguration().Servers);
            TfsConfiguration configuration = new TfsConfiguration();
            configuration.Servers.Add(_server);
            // The project is added to the server object already in the configuration, so it is
            // saved with it.
            _server.Projects.Add(new TfsProject { ServerUrl = "http://localhost:8080/", ProjectName = "Webshop", _Uri = "vstfs:///p/1", TemplatePath = TemplateFile });

            _service.SaveTfsConfiguration(configuration);
            // A second service instance reads the file back, so the result comes from what was
            // saved rather than from state held by _service.
            TfsServer server = Assert.Single(new WorkItemService().LoadTfsConfiguration().Servers);

            Assert.Equal(_server.Url, server.Url);
            Assert.Equal("alice", server.UserName);
            TfsProject project = Assert.Single(server.Projects);
            Assert.Equal(new Uri("vstfs:///p/1"), project.Uri);
            Assert.Equal(TemplateFile, project.TemplatePath);
        }

        [Fact]
        public void TemplateIsReadWithNestedQueriesAndAMissingFileGivesNull()
        {
            Template template = _service.GetProjectTemplate(_server, new TfsProject { TemplatePath = TemplateFile });

            Assert.Equal("Sample template", template.Title);
            Assert.Equal(2, template.Queries.Count);
            // The nested query's title keeps its placeholder, because the template is read without
            // substituting anything.
            Assert.Equal("Other work items of ${1::Assigned To}", Assert.Single(template.Queries[0].Queries).Title);
            Assert.Null(_service.GetProjectTemplate(_server, new TfsProject { TemplatePath = Path.Combine(Folder, "none.xml") }));
        }

        [Fact]
        public void QueriesTakeGlobalDepthAndChoiceParameters()
        {
            WorkItem[] mine = _service.ExecuteQuery(_server, Webshop, SampleQuery(0), NoFields, NoChoices);
            Dictionary<string, object> parent = new Dictionary<string, object> { { "Assigned To", "alice" }, { "ID", 1 } };
            // The nested query reads depth 1 of the hierarchy, so it gets the parent row's field
            // values.
            WorkItem[] others = _service.ExecuteQuery(_server, Webshop, SampleQuery(0).Queries[0], new[] { parent }, NoChoices);
            // The second sample query needs State as a choice; "Active" selects two items.
            WorkItem[] active = _service.ExecuteQuery(_server, Webshop, SampleQuery(1), NoFields, new Dictionary<string, object> { { "State", "Active" } });
            // ${1::State} comes from the first hierarchy entry and ${2::State} from the second, so
            // twoStates matches Resolved or Closed items: IDs 2 and 5.
            Query bothDepths = new Query { Execute = "SELECT [System.Id] FROM WorkItems WHERE [System.State] = ${1::State} OR [System.State] = ${2::State} ORDER BY [System.Id]" };
            Dictionary<string, object>[] twoStates = { new Dictionary<string, object> { { "State", "Resolved" } }, new Dictionary<string, object> { { "State", "Closed" } } };

            Assert.Equal(new[] { 1, 2 }, mine.Select(w => w.ID));
            Assert.Equal(new[] { 2, 5 }, others.Select(w => w.ID));
            Assert.Equal(new[] { "Checkout button does nothing", "Search finds discontinued products" }, active.Select(w => w.Title));
            Assert.Equal(new[] { 2, 5 }, _service.ExecuteQuery(_server, Webshop, bothDepths, twoStates, NoChoices).Select(w => w.ID));
        }

        [Fact]
        public void QueriesWithAnUnknownNameOrADepthPastTheHierarchyThrow()
        {
            // No global named colour exists, so substitution fails.
            Query unknownGlobal = new Query { Execute = "SELECT [System.Id] FROM WorkItems WHERE [System.Title] = ${::colour}" };

            Assert.Throws<InvalidOperationException>(() => _service.ExecuteQuery(_server, Webshop, unknownGlobal, NoFields, NoChoices));
            // The nested query needs depth 1, but the hierarchy is empty.
            Assert.Throws<InvalidOperationException>(() => _service.ExecuteQuery(_server, Webshop, SampleQuery(0).Queries[0], NoFields, NoChoices));
            // The second sample query needs a State choice that was not supplied.
            Assert.Throws<InvalidOperationException>(() => _service.ExecuteQuery(_server, Webshop, SampleQuery(1), NoFields, NoChoices));
        }

        [Fact]
        public void ChoiceFieldsComeInQueryOrderWithTheirAllowedValues()
        {
            // State appears twice but is listed once, in the order of its first appearance.
            Query query = new Query { Execute = "SELECT [System.Id] FROM WorkItems WHERE [System.WorkItemType] = ${?::Work Item Type} AND ([System.State] = ${?::State} OR [System.State] <> ${?::State})" };

            WorkItemField[] fields = _service.GetQueryChoiceParameterFields(_server, Webshop, query);

            Assert.Equal(new[] { "Work Item Type", "State" }, fields.Select(f => f.Name));
            Assert.Equal(new[] { "Bug", "Task" }, fields[0].Values);
            Assert.Equal(typeof(string), fields[1].Type);
            query.Execute = "SELECT [System.Id] FROM WorkItems WHERE [System.State] = ${?::Colour}";
            // A choice naming a field the project does not define throws.
            Assert.Throws<InvalidOperationException>(() => _service.GetQueryChoiceParameterFields(_server, Webshop, query));
        }

        [Fact]
        public void RefreshDiscardsLocalEdits()
        {
            WorkItem workItem = FirstWorkItem(_service);
            workItem.WorkItemFields["Title"].Value = "Changed";

            // Passing false refreshes from the server, so the local title edit is lost.
            Assert.Equal(WorkItemSyncResult.Success, _service.SyncWorkItem(_server, Webshop, workItem, false));
            Assert.Equal("Checkout button does nothing", workItem.WorkItemFields["Title"].Value);
        }

        [Fact]
        public void SaveWritesTheEditToTheServerAsTheNextRevision()
        {
            WorkItem workItem = FirstWorkItem(_service);
            workItem.WorkItemFields["State"].Value = "Resolved";

            // Passing true saves: the revision goes from 1 to 2 both locally and in the server
            // file.
            Assert.Equal(WorkItemSyncResult.Success, _service.SyncWorkItem(_server, Webshop, workItem, true));
            Assert.Equal(2, workItem.Rev);
            Assert.Equal("Resolved", (string)ServerWorkItem(1).Attribute("System.State"));
            Assert.Equal("2", (string)ServerWorkItem(1).Attribute("System.Rev"));
        }

        [Fact]
        public void SaveAfterTheServerRevisionMovedIsAConflictAndWritesNothing()
        {
            // Both clients read item 1 at revision 1; the other client's save moves the server to
            // revision 2, so the stale copy conflicts.
            WorkItem workItem = FirstWorkItem(_service);
            WorkItemService otherClient = new WorkItemService();
            WorkItem otherCopy = FirstWorkItem(otherClient);
            otherCopy.WorkItemFields["Title"].Value = "Checkout fails";
            otherClient.SyncWorkItem(_server, Webshop, otherCopy, true);

            workItem.WorkItemFields["State"].Value = "Closed";

            Assert.Equal(WorkItemSyncResult.Conflict, _service.SyncWorkItem(_server, Webshop, workItem, true));
            Assert.Equal("Active", (string)ServerWorkItem(1).Attribute("System.State"));
            // The conflicting edit is kept locally while the server keeps its state.
            Assert.Equal("Closed", workItem.WorkItemFields["State"].Value);
        }

        [Fact]
        public void SaveOfARefusedValueFailsValidationAndWritesNothing()
        {
            WorkItem workItem = FirstWorkItem(_service);
            // "Sleeping" is not among the allowed states Active, Resolved and Closed.
            workItem.WorkItemFields["State"].Value = "Sleeping";

            Assert.Equal(WorkItemSyncResult.ValidationFailure, _service.SyncWorkItem(_server, Webshop, workItem, true));
            Assert.Equal("Active", (string)ServerWorkItem(1).Attribute("System.State"));
            // A refused save leaves the revision at 1.
            Assert.Equal("1", (string)ServerWorkItem(1).Attribute("System.Rev"));
        }

        [Fact]
        public void LinksAndAttachmentsOfEachKindAreMapped()
        {
            XDocument server = XDocument.Load(ServerFile);
            // Appends a link whose kind is not recognised and which has no target; the file is
            // saved before the item is read so the service sees it.
            server.Root.Element("workitem").Add(new XElement("link", new XAttribute("kind", "affects"), new XAttribute("comment", "Unknown kind")));
            server.Save(ServerFile);

            WorkItem workItem = FirstWorkItem(_service);

            WorkItemAttachment attachment = Assert.Single(workItem.WorkItemAttachments);
            Assert.Equal("checkout.png", attachment.Name);
            // The extension keeps its leading dot.
            Assert.Equal(".png", attachment.Extension);
            Assert.Equal(18342L, attachment.Length);
            Assert.Equal(new DateTime(2026, 11, 3, 9, 15, 0, DateTimeKind.Utc), attachment.AttachedTimeUtc);
            // Links keep file order, so the added link comes fourth, mapped to UnknownLink with a
            // null ID and its comment kept.
            Assert.Equal(new[] { WorkItemLinkType.RelatedLink, WorkItemLinkType.ExternalLink, WorkItemLinkType.HyperLink, WorkItemLinkType.UnknownLink }, workItem.WorkItemLinks.Select(l => l.LinkType).ToArray());
            Assert.Equal(new object[] { 2, "vstfs:///VersionControl/Changeset/118", "http://localhost/wiki/Checkout", null }, workItem.WorkItemLinks.Select(l => l.ID));
            Assert.Equal("Unknown kind", workItem.WorkItemLinks[3].Comment);
        }

        [Fact]
        public void WorkItemContainerEditsTheFieldsAndOffersAllowedValues()
        {
            WorkItem workItem = FirstWorkItem(_service);
            // The container exposes each field as a property through TypeDescriptor, so a property
            // grid can edit it.
            CustomPropertyContainer container = workItem.GetCustomPropertyContainer();
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(container);
            PropertyDescriptor state = properties["State"];

            // Setting the property writes through to the underlying field.
            state.SetValue(container, "Closed");

            Assert.Equal("Closed", workItem.WorkItemFields["State"].Value);
            Assert.True(properties["ID"].IsReadOnly);
            Assert.False(state.IsReadOnly);
            Assert.Equal("Where the work item stands.", state.Description);
            // Standard values come from the field's allowed values; a field without any, like
            // Title, offers none.
            Assert.Equal(new object[] { "Active", "Resolved", "Closed" }, state.Converter.GetStandardValues().Cast<object>());
            Assert.False(properties["Title"].Converter.GetStandardValuesSupported());
        }

        [Fact]
        public void TitlesTakeGlobalAndDepthValues()
        {
            Dictionary<string, object> globals = new Dictionary<string, object> { { "projectname", "Webshop" } };
            // Depth 1 maps to the first dictionary and depth 2 to the second.
            Dictionary<string, object>[] hierarchy = { new Dictionary<string, object> { { "ID", 1 } }, new Dictionary<string, object> { { "Assigned To", "bob" } } };

            string title = ExpressionEvaluator.ReplaceParameters("${::projectname}: ${1::ID} > ${2::Assigned To} in ${?::State}", globals, hierarchy);

            // The choice placeholder stays untouched, since ReplaceParameters only fills globals
            // and depth values.
            Assert.Equal("Webshop: 1 > bob in ${?::State}", title);
        }
    }
}
