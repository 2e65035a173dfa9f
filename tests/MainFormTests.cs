/*
 * Drives MainForm headlessly against a configuration written to the temporary folder that
 * TestFolder prepares. Each form test first saves a one-server, one-project configuration, shows
 * the form, and then reads the work item tree it built: server, project, template, queries, and
 * finally query results. Private controls are reached by name through Controls.Find or reflection,
 * and PerformClick stands in for the user. Message boxes raised by failures are dismissed by a
 * WinForms timer, which still ticks while a modal dialog pumps messages. The static tree helpers
 * are tested on a hand-built branch without any form.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TfsWIExplorer.Shared.ObjectModel;
using TfsWIExplorer.Shared.ServiceModel;
using Xunit;

namespace TfsWIExplorer.Tests
{
    public class MainFormTests : TestFolder
    {
        /// <summary>
        /// Showing the form builds the tree, so the lookup has to come after Show; Find searches
        /// nested containers, and Single fails unless exactly one control carries that name.
        /// </summary>
        private static TreeView ShowMainForm(MainForm mainForm)
        {
            mainForm.Show();
            return (TreeView)mainForm.Controls.Find("tvWorkItems", true).Single();
        }

        /// <summary>
        /// Writes a configuration holding one server with one project whose template path is the
        /// given file; the form tests pass either the sample template or a missing file.
        /// </summary>
        private void SaveConfiguration(string templatePath)
        {
            TfsServer server = new TfsServer { HostName = "localhost", Port = 8080, Protocol = TfsProtocol.HTTP, UserName = "alice" };
            // The project's ServerUrl is taken from the server's own Url so the two stay
            // consistent.
            server.Projects.Add(new TfsProject { ServerUrl = server.Url.ToString(), ProjectName = "Webshop", _Uri = "vstfs:///p/1", TemplatePath = templatePath });
            TfsConfiguration configuration = new TfsConfiguration();
            configuration.Servers.Add(server);
            new WorkItemService().SaveTfsConfiguration(configuration);
        }

        [Fact]
        public void StartBuildsTheTreeFromTheSavedConfigurationAndCloseSavesIt()
        {
            SaveConfiguration(TemplateFile);
            MainForm mainForm = new MainForm();

            TreeView tree = ShowMainForm(mainForm);

            // Expected layout is server > project > template > queries; the template's title comes
            // from the template file, and the query texts show the user and project names filled
            // into their placeholders.
            TreeNode server = Assert.Single(tree.Nodes.Cast<TreeNode>());
            TreeNode template = server.Nodes[0].Nodes[0];
            Assert.Equal(new[] { "localhost", "Webshop", "Sample template" }, new[] { server.Text, server.Nodes[0].Text, template.Text });
            Assert.Equal(new[] { "Assigned to alice in Webshop", "Work items of Webshop in a chosen state" }, template.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.IsType<Query>(template.Nodes[0].Tag);

            ((TfsServer)server.Tag).HostName = "renamed";
            mainForm.Close();
            Assert.Equal("renamed", Assert.Single(new WorkItemService().LoadTfsConfiguration().Servers).HostName);
        }

        [Fact]
        public void ExecuteQueryListsTheResultsAndAFailedQueryLeavesTheToolbarEnabled()
        {
            SaveConfiguration(TemplateFile);
            MainForm mainForm = new MainForm();
            TreeView tree = ShowMainForm(mainForm);
            // Four levels down is the first query node, under server, project and template.
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0].Nodes[0];
            // The menu item is a private field, so it is read by reflection; clicking it runs the
            // query for the selected node.
            ToolStripMenuItem executeQuery = (ToolStripMenuItem)typeof(MainForm).GetField("mnuExecuteQuery", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mainForm);

            executeQuery.PerformClick();
            // Each result becomes a child of the query node with its text built as the title, a
            // dash and the ID.
            Assert.Equal(new[] { "Checkout button does nothing - 1", "Show the basket total with tax - 2" }, tree.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text));

            // The server goes away; the failure's message box is closed as soon as it shows.
            File.Delete(ServerFile);
            Timer closer = new Timer { Interval = 100 };
            // Closes every open form except the progress form and the main form, so only the
            // failure dialog is dismissed.
            closer.Tick += (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is BackgroundTaskForm) && f != mainForm).ToList()) form.Close(); };
            closer.Start();
            executeQuery.PerformClick();
            closer.Dispose();

            // After a failure the query node is left with no children, and the reload button must
            // be enabled again.
            Assert.Empty(tree.SelectedNode.Nodes);
            Assert.True(((ToolStrip)mainForm.Controls.Find("toolStripMain", true).Single()).Items["btnReloadConfiguration"].Enabled);
            mainForm.Close();
        }

        [Fact]
        public void AProjectWithoutItsTemplateFileGetsThePlaceholderNode()
        {
            // Points the project at a file that does not exist in the temporary folder.
            SaveConfiguration(Path.Combine(Folder, "missing.xml"));
            MainForm mainForm = new MainForm();

            TreeView tree = ShowMainForm(mainForm);

            TreeNode placeholder = Assert.Single(tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>());
            Assert.Equal("Template file was not found.", placeholder.Text);
            mainForm.Close();
        }

        [Fact]
        public void BackgroundTaskHandsBackTheResultOrNullWhenTheMethodThrows()
        {
            object results;
            // The worker receives the parameter 41 and returns 42, which comes back through the
            // out argument.
            BackgroundTaskForm.Show(null, "Adding...", parameter => (int)parameter + 1, 41, out results);
            Assert.Equal(42, results);

            // The exception's message box is closed as soon as it shows.
            Timer closer = new Timer { Interval = 100 };
            // With no owner form here, every form except the progress form is closed.
            closer.Tick += (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is BackgroundTaskForm)).ToList()) form.Close(); };
            closer.Start();
            BackgroundTaskForm.Show(null, "Failing...", parameter => { throw new InvalidOperationException("Server down."); }, null, out results);
            closer.Dispose();
            Assert.Null(results);
        }

        [Fact]
        public void TreeHelpersWalkUpABranchAndRefuseAWalkPastIt()
        {
            TreeNode node = null;
            // Builds a five-node chain from root to leaf; node ends up as the deepest node, tagged
            // "work item".
            foreach (string tag in new[] { "server", "project", "template", "query", "work item" })
            {
                TreeNode child = new TreeNode { Tag = tag };
                if (node != null)
                    node.Nodes.Add(child);
                node = child;
            }

            // The count includes the node itself and every ancestor up to the root: 5 for this
            // chain.
            Assert.Equal(5, MainForm.GetBranchGenerationCount(node));
            // Generation 0 is the node's own tag, and generation 4 walks up to the root.
            Assert.Equal("work item", MainForm.GetSelectedTagAtGeneration(node, 0));
            Assert.Equal("server", MainForm.GetSelectedTagAtGeneration(node, 4));
            // A null node is accepted only at generation 0, where it yields null; any step past
            // the branch, including from null, throws.
            Assert.Null(MainForm.GetSelectedTagAtGeneration(null, 0));
            Assert.Throws<InvalidOperationException>(() => MainForm.GetSelectedTagAtGeneration(null, 1));
            Assert.Throws<InvalidOperationException>(() => MainForm.GetSelectedTagAtGeneration(node, 6));
            Assert.Throws<InvalidOperationException>(() => MainForm.GetBranchGenerationCount(null));
        }
    }
}
