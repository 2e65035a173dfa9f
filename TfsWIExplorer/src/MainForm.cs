/*
 * Shows Team Foundation servers, projects, templates, queries and work items as a tree, and puts
 * the selected node's object in a property grid. Each tree node's Tag holds its model object.
 * Helpers walk a node's parents to recover its server, its project and the field values of the
 * work items above it. The work item service and configuration are created on form load and are
 * saved and disposed on close or reload, so they are valid only between those calls. Remote calls
 * run through BackgroundTaskForm while _inAsyncOperation keeps toolbar buttons disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TfsWIExplorer.Shared.CustomProperties;
using TfsWIExplorer.Shared.ObjectModel;
using TfsWIExplorer.Shared.ServiceModel;

namespace TfsWIExplorer
{
    /// <summary>
    /// Main window whose event handlers each call one Action method, keeping the control wiring
    /// apart from the application logic and the tree-building utilities.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        private IContainer components;
        private ToolStrip toolStripMain;
        private ToolStripButton btnAddTfsProject;
        private StatusStrip statusStripMain;
        private SplitContainer splitContainerOuter;
        /// <summary>
        /// Tree of nodes whose Tag is a TfsServer, TfsProject, Template, Query or WorkItem, nested
        /// in that order; work items can hold further queries beneath them.
        /// </summary>
        private TreeView tvWorkItems;
        /// <summary>
        /// Shows either the custom property container of the selected node's object or the object
        /// itself.
        /// </summary>
        private PropertyGrid pgNode;
        /// <summary>
        /// Image order here (server, project, template, query, work item) fixes the indices 0 to 4
        /// that the Append methods assign to nodes.
        /// </summary>
        private ImageList ilMain;

        /// <summary>
        /// True while a background call or a query flow is running; SetToolbarState reads it to
        /// disable the toolbar buttons until the flag is cleared.
        /// </summary>
        private bool _inAsyncOperation;
        private ToolStripButton btnReloadConfiguration;
        private ToolStripButton btnAddTfsServer;
        /// <summary>
        /// Context menus are not shown directly; ActionTreeNodeItemSelect assigns one of them to
        /// the tree according to the selected node's tag type.
        /// </summary>
        private ContextMenuStrip mnuCtxWorkItem;
        private ToolStripStatusLabel lblCopyright;
        private ContextMenuStrip mnuCtxServer;
        private ToolStripMenuItem mnuCtxRemoveServer;
        private ContextMenuStrip mnuCtxProject;
        private ToolStripMenuItem mnuCtxRemoveProject;
        private ToolStripMenuItem mnuRefreshWorkItem;
        private ContextMenuStrip mnuCtxQuery;
        private ToolStripMenuItem mnuExecuteQuery;
        private ToolStripMenuItem mnuWorkItemLinksAndAttachments;
        /// <summary>
        /// Created in LoadConfiguration and disposed and set to null in UnloadConfiguration, so any
        /// action run outside that window would dereference null.
        /// </summary>
        private IWorkItemService _service;
        /// <summary>
        /// Holds the configured servers and their projects; the tree is built from it, and add and
        /// remove actions change it so the next save keeps those edits.
        /// </summary>
        private TfsConfiguration _tfsConfiguration;
        /// <summary>
        /// Reused for every added project's template file; its FileName is reset before each use.
        /// </summary>
        private OpenFileDialog dlgOpen;
        private ToolStripMenuItem mnuSaveWorkItem;

        /// <summary>
        /// Disposes the components container, which owns the image list and the context menus
        /// because they were created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the toolbar, the status strip, the split view with the tree on the left and the
        /// property grid on the right, and the context menus, and connects each control event to
        /// its handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.toolStripMain = new System.Windows.Forms.ToolStrip();
            this.btnReloadConfiguration = new System.Windows.Forms.ToolStripButton();
            this.btnAddTfsServer = new System.Windows.Forms.ToolStripButton();
            this.btnAddTfsProject = new System.Windows.Forms.ToolStripButton();
            this.statusStripMain = new System.Windows.Forms.StatusStrip();
            this.lblCopyright = new System.Windows.Forms.ToolStripStatusLabel();
            this.splitContainerOuter = new System.Windows.Forms.SplitContainer();
            this.tvWorkItems = new System.Windows.Forms.TreeView();
            this.ilMain = new System.Windows.Forms.ImageList(this.components);
            this.pgNode = new System.Windows.Forms.PropertyGrid();
            this.mnuCtxWorkItem = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuRefreshWorkItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSaveWorkItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuWorkItemLinksAndAttachments = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCtxServer = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuCtxRemoveServer = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCtxProject = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuCtxRemoveProject = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCtxQuery = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuExecuteQuery = new System.Windows.Forms.ToolStripMenuItem();
            this.dlgOpen = new System.Windows.Forms.OpenFileDialog();
            this.toolStripMain.SuspendLayout();
            this.statusStripMain.SuspendLayout();
            this.splitContainerOuter.Panel1.SuspendLayout();
            this.splitContainerOuter.Panel2.SuspendLayout();
            this.splitContainerOuter.SuspendLayout();
            this.mnuCtxWorkItem.SuspendLayout();
            this.mnuCtxServer.SuspendLayout();
            this.mnuCtxProject.SuspendLayout();
            this.mnuCtxQuery.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripMain
            // 
            this.toolStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnReloadConfiguration,
            this.btnAddTfsServer,
            this.btnAddTfsProject});
            this.toolStripMain.Location = new System.Drawing.Point(0, 0);
            this.toolStripMain.Name = "toolStripMain";
            this.toolStripMain.Size = new System.Drawing.Size(726, 25);
            this.toolStripMain.TabIndex = 2;
            this.toolStripMain.Text = "toolStrip1";
            // 
            // btnReloadConfiguration
            // 
            this.btnReloadConfiguration.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnReloadConfiguration.Image = ((System.Drawing.Image)(resources.GetObject("btnReloadConfiguration.Image")));
            this.btnReloadConfiguration.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnReloadConfiguration.Name = "btnReloadConfiguration";
            this.btnReloadConfiguration.Size = new System.Drawing.Size(23, 22);
            this.btnReloadConfiguration.Text = "Reload Configuration";
            this.btnReloadConfiguration.ToolTipText = "Reload Configuration";
            this.btnReloadConfiguration.Click += new System.EventHandler(this.btnReloadConfiguration_Click);
            // 
            // btnAddTfsServer
            // 
            this.btnAddTfsServer.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnAddTfsServer.Image = ((System.Drawing.Image)(resources.GetObject("btnAddTfsServer.Image")));
            this.btnAddTfsServer.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAddTfsServer.Name = "btnAddTfsServer";
            this.btnAddTfsServer.Size = new System.Drawing.Size(23, 22);
            this.btnAddTfsServer.Text = "Add Team Foundation Server";
            this.btnAddTfsServer.Click += new System.EventHandler(this.btnAddTfsServer_Click);
            // 
            // btnAddTfsProject
            // 
            this.btnAddTfsProject.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnAddTfsProject.Image = ((System.Drawing.Image)(resources.GetObject("btnAddTfsProject.Image")));
            this.btnAddTfsProject.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAddTfsProject.Name = "btnAddTfsProject";
            this.btnAddTfsProject.Size = new System.Drawing.Size(23, 22);
            this.btnAddTfsProject.Text = "AddTeam Foundation Project";
            this.btnAddTfsProject.ToolTipText = "Add Team Foundation Project";
            this.btnAddTfsProject.Click += new System.EventHandler(this.btnAddTfsProject_Click);
            // 
            // statusStripMain
            // 
            this.statusStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblCopyright});
            this.statusStripMain.Location = new System.Drawing.Point(0, 543);
            this.statusStripMain.Name = "statusStripMain";
            this.statusStripMain.Size = new System.Drawing.Size(726, 22);
            this.statusStripMain.TabIndex = 4;
            this.statusStripMain.Text = "statusStrip1";
            // 
            // lblCopyright
            // 
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new System.Drawing.Size(122, 17);
            this.lblCopyright.Text = "%COPYRIGHT_BUILD%";
            // 
            // splitContainerOuter
            // 
            this.splitContainerOuter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerOuter.Location = new System.Drawing.Point(0, 25);
            this.splitContainerOuter.Name = "splitContainerOuter";
            // 
            // splitContainerOuter.Panel1
            // 
            this.splitContainerOuter.Panel1.Controls.Add(this.tvWorkItems);
            // 
            // splitContainerOuter.Panel2
            // 
            this.splitContainerOuter.Panel2.Controls.Add(this.pgNode);
            this.splitContainerOuter.Size = new System.Drawing.Size(726, 518);
            this.splitContainerOuter.SplitterDistance = 526;
            this.splitContainerOuter.TabIndex = 5;
            // 
            // tvWorkItems
            // 
            this.tvWorkItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvWorkItems.HideSelection = false;
            this.tvWorkItems.ImageIndex = 0;
            this.tvWorkItems.ImageList = this.ilMain;
            this.tvWorkItems.Location = new System.Drawing.Point(0, 0);
            this.tvWorkItems.Name = "tvWorkItems";
            this.tvWorkItems.SelectedImageIndex = 0;
            this.tvWorkItems.Size = new System.Drawing.Size(526, 518);
            this.tvWorkItems.TabIndex = 0;
            this.tvWorkItems.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvWorkItems_AfterSelect);
            this.tvWorkItems.MouseDown += new MouseEventHandler(this.tvWorkItems_MouseDown);
            // 
            // ilMain
            // 
            this.ilMain.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilMain.ImageStream")));
            this.ilMain.TransparentColor = System.Drawing.Color.Magenta;
            this.ilMain.Images.SetKeyName(0, "server.png");
            this.ilMain.Images.SetKeyName(1, "project.PNG");
            this.ilMain.Images.SetKeyName(2, "template.bmp");
            this.ilMain.Images.SetKeyName(3, "query.jpg");
            this.ilMain.Images.SetKeyName(4, "workitem.bmp");
            // 
            // pgNode
            // 
            this.pgNode.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgNode.Location = new System.Drawing.Point(0, 0);
            this.pgNode.Name = "pgNode";
            this.pgNode.Size = new System.Drawing.Size(196, 518);
            this.pgNode.TabIndex = 0;
            this.pgNode.PropertyValueChanged += new PropertyValueChangedEventHandler(this.pgNode_PropertyValueChanged);
            // 
            // mnuCtxWorkItem
            // 
            this.mnuCtxWorkItem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuRefreshWorkItem,
            this.mnuSaveWorkItem,
            this.mnuWorkItemLinksAndAttachments});
            this.mnuCtxWorkItem.Name = "mnuCtxWorkItem";
            this.mnuCtxWorkItem.Size = new System.Drawing.Size(206, 92);
            // 
            // mnuRefreshWorkItem
            // 
            this.mnuRefreshWorkItem.Image = ((System.Drawing.Image)(resources.GetObject("mnuRefreshWorkItem.Image")));
            this.mnuRefreshWorkItem.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuRefreshWorkItem.Name = "mnuRefreshWorkItem";
            this.mnuRefreshWorkItem.Size = new System.Drawing.Size(205, 22);
            this.mnuRefreshWorkItem.Text = "Refresh Work Item";
            this.mnuRefreshWorkItem.ToolTipText = "Refresh Work Item";
            this.mnuRefreshWorkItem.Click += new System.EventHandler(this.mnuRefreshWorkItem_Click);
            // 
            // mnuSaveWorkItem
            // 
            this.mnuSaveWorkItem.Image = ((System.Drawing.Image)(resources.GetObject("mnuSaveWorkItem.Image")));
            this.mnuSaveWorkItem.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuSaveWorkItem.Name = "mnuSaveWorkItem";
            this.mnuSaveWorkItem.Size = new System.Drawing.Size(205, 22);
            this.mnuSaveWorkItem.Text = "Save Work Item";
            this.mnuSaveWorkItem.ToolTipText = "Save Work Item";
            this.mnuSaveWorkItem.Click += new System.EventHandler(this.mnuSaveWorkItem_Click);
            // 
            // mnuWorkItemLinksAndAttachments
            // 
            this.mnuWorkItemLinksAndAttachments.Image = ((System.Drawing.Image)(resources.GetObject("mnuWorkItemLinksAndAttachments.Image")));
            this.mnuWorkItemLinksAndAttachments.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuWorkItemLinksAndAttachments.Name = "mnuWorkItemLinksAndAttachments";
            this.mnuWorkItemLinksAndAttachments.Size = new System.Drawing.Size(205, 22);
            this.mnuWorkItemLinksAndAttachments.Text = "Links and Attachments...";
            this.mnuWorkItemLinksAndAttachments.ToolTipText = "Links and Attachments...";
            this.mnuWorkItemLinksAndAttachments.Click += new System.EventHandler(this.mnuWorkItemLinksAndAttachments_Click);
            // 
            // mnuCtxServer
            // 
            this.mnuCtxServer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCtxRemoveServer});
            this.mnuCtxServer.Name = "mnuCtxServer";
            this.mnuCtxServer.Size = new System.Drawing.Size(160, 26);
            // 
            // mnuCtxRemoveServer
            // 
            this.mnuCtxRemoveServer.Image = ((System.Drawing.Image)(resources.GetObject("mnuCtxRemoveServer.Image")));
            this.mnuCtxRemoveServer.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuCtxRemoveServer.Name = "mnuCtxRemoveServer";
            this.mnuCtxRemoveServer.Size = new System.Drawing.Size(159, 22);
            this.mnuCtxRemoveServer.Text = "Remove Server";
            this.mnuCtxRemoveServer.ToolTipText = "Remove Server";
            this.mnuCtxRemoveServer.Click += new System.EventHandler(this.mnuCtxRemoveServer_Click);
            // 
            // mnuCtxProject
            // 
            this.mnuCtxProject.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCtxRemoveProject});
            this.mnuCtxProject.Name = "mnuCtxProject";
            this.mnuCtxProject.Size = new System.Drawing.Size(162, 26);
            // 
            // mnuCtxRemoveProject
            // 
            this.mnuCtxRemoveProject.Image = ((System.Drawing.Image)(resources.GetObject("mnuCtxRemoveProject.Image")));
            this.mnuCtxRemoveProject.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuCtxRemoveProject.Name = "mnuCtxRemoveProject";
            this.mnuCtxRemoveProject.Size = new System.Drawing.Size(161, 22);
            this.mnuCtxRemoveProject.Text = "Remove Project";
            this.mnuCtxRemoveProject.ToolTipText = "Remove Project";
            this.mnuCtxRemoveProject.Click += new System.EventHandler(this.mnuCtxRemoveProject_Click);
            // 
            // mnuCtxQuery
            // 
            this.mnuCtxQuery.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuExecuteQuery});
            this.mnuCtxQuery.Name = "mnuCtxQuery";
            this.mnuCtxQuery.Size = new System.Drawing.Size(158, 26);
            // 
            // mnuExecuteQuery
            // 
            this.mnuExecuteQuery.Image = ((System.Drawing.Image)(resources.GetObject("mnuExecuteQuery.Image")));
            this.mnuExecuteQuery.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuExecuteQuery.Name = "mnuExecuteQuery";
            this.mnuExecuteQuery.Size = new System.Drawing.Size(157, 22);
            this.mnuExecuteQuery.Text = "Execute Query";
            this.mnuExecuteQuery.ToolTipText = "Execute Query";
            this.mnuExecuteQuery.Click += new System.EventHandler(this.mnuExecuteQuery_Click);
            // 
            // dlgOpen
            // 
            this.dlgOpen.RestoreDirectory = true;
            this.dlgOpen.Title = "Select Project Temaple";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(726, 565);
            this.Controls.Add(this.splitContainerOuter);
            this.Controls.Add(this.statusStripMain);
            this.Controls.Add(this.toolStripMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "%APPLICATION_NAME%";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.toolStripMain.ResumeLayout(false);
            this.toolStripMain.PerformLayout();
            this.statusStripMain.ResumeLayout(false);
            this.statusStripMain.PerformLayout();
            this.splitContainerOuter.Panel1.ResumeLayout(false);
            this.splitContainerOuter.Panel2.ResumeLayout(false);
            this.splitContainerOuter.ResumeLayout(false);
            this.mnuCtxWorkItem.ResumeLayout(false);
            this.mnuCtxServer.ResumeLayout(false);
            this.mnuCtxProject.ResumeLayout(false);
            this.mnuCtxQuery.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region EVENT HANDLERS

        /// <summary>
        /// Only builds the controls; the configuration is loaded later by the Load handler.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load runs once the form is created, which is when the configuration and tree are filled.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            ActionLoad();
        }

        /// <summary>
        /// Passes the closing arguments on so the action could cancel the close by setting
        /// e.Cancel.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            ActionCheckCanClose(e);
        }

        /// <summary>
        /// Runs after the form has closed, saving the configuration and releasing the service.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            ActionUnload();            
        }

        /// <summary>
        /// Fires whenever the selection changes, including the change made by a right click in
        /// ActionTreeViewMouseFix.
        /// </summary>
        private void tvWorkItems_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ActionTreeNodeItemSelect(e);
        }

        /// <summary>
        /// Runs before the context menu opens, so the node under the pointer is selected first.
        /// </summary>
        private void tvWorkItems_MouseDown(object sender, MouseEventArgs e)
        {
            ActionTreeViewMouseFix(e);
        }

        private void btnAddTfsServer_Click(object sender, EventArgs e)
        {
            ActionAddTfsServer();
        }

        private void btnAddTfsProject_Click(object sender, EventArgs e)
        {
            ActionAddTfsProject();
        }

        private void mnuCtxRemoveServer_Click(object sender, EventArgs e)
        {
            ActionRemoveServer();
        }

        private void mnuCtxRemoveProject_Click(object sender, EventArgs e)
        {
            ActionRemoveProject();
        }

        private void btnReloadConfiguration_Click(object sender, EventArgs e)
        {
            ActionReloadConfiguration();
        }

        /// <summary>
        /// Refresh passes false, so the service discards local edits instead of saving them.
        /// </summary>
        private void mnuRefreshWorkItem_Click(object sender, EventArgs e)
        {
            ActionSyncWorkItem(false);
        }

        private void mnuExecuteQuery_Click(object sender, EventArgs e)
        {
            ActionExecuteWorkItemQuery();
        }

        private void mnuWorkItemLinksAndAttachments_Click(object sender, EventArgs e)
        {
            ActionViewWorkItemLinksAndAttachments();
        }

        /// <summary>
        /// Raised after the user edits a value in the property grid.
        /// </summary>
        private void pgNode_PropertyValueChanged(Object s, PropertyValueChangedEventArgs e)
        {
            ActionPropertyValueChanged();
        }

        /// <summary>
        /// Save passes true, so local edits are sent to the server.
        /// </summary>
        private void mnuSaveWorkItem_Click(object sender, EventArgs e)
        {
            ActionSyncWorkItem(true);
        }
 
        #endregion

        #region APPLICATION ACTIONS

        /// <summary>
        /// Sets the window title and the status text, then toolbar state, then loads the
        /// configuration.
        /// </summary>
        private void ActionLoad()
        {
            Text = "TFS Work Item Explorer";
            lblCopyright.Text = string.Format("{0} v{1}; ©2007 R. K. Harlow; Distributed under the zlib/libpng license.", "TFS Work Item Explorer", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // Called while the tree is still empty, so no node is selected and Add Project starts
            // disabled.
            SetToolbarState();
           LoadConfiguration();
        }

        private void ActionUnload()
        {
            UnloadConfiguration();
        }

        private void ActionCheckCanClose(FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// Makes a right click select the node under the pointer, so that AfterSelect assigns the
        /// context menu matching that node before the menu appears.
        /// </summary>
        private void ActionTreeViewMouseFix(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right)
            {
                Point pt = new Point(e.X, e.Y);
                tvWorkItems.PointToClient(pt);
                TreeNode n = tvWorkItems.GetNodeAt(pt);
                // A click on empty space leaves the current selection, and its menu, unchanged.
                if (null == n) 
                    return;
                tvWorkItems.SelectedNode = n;
            }
        }

        /// <summary>
        /// Binds the property grid to the selected node's object and picks the context menu for its
        /// type; any node without a tag raises an exception.
        /// </summary>
        private void ActionTreeNodeItemSelect(TreeViewEventArgs e)
        {
            // Set property grid with selected object
            object tag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);
            if(null != tag)
            {
                // Objects that do not provide custom properties, such as the plain object tagged
                // on a missing-template node, leave the grid empty.
                if (tag is ICustomPropertiesProvider)
                {
                    ICustomPropertiesProvider cpp = tag as ICustomPropertiesProvider;

                    CustomPropertyContainer cpc = cpp.GetCustomPropertyContainer();
                    // Falls back to the provider itself when it returns no container.
                    pgNode.SelectedObject = (null == cpc) ? (object) cpp : cpc;
                }
                else
                {
                    pgNode.SelectedObject = null;
                }
            }
            else
            {
                throw new InvalidOperationException("Selected tag was null.");
            }

            // Set context menu strip
            if (tag is WorkItem)
            {
                tvWorkItems.ContextMenuStrip = mnuCtxWorkItem;
            }
            else if (tag is Query)
            {
                tvWorkItems.ContextMenuStrip = mnuCtxQuery;
            }
            else if (tag is TfsServer)
            {
                tvWorkItems.ContextMenuStrip = mnuCtxServer;
            }
            else if (tag is TfsProject)
            {
                tvWorkItems.ContextMenuStrip = mnuCtxProject;
            }
            else
            {
                // The missing-template node and any other tag type get no context menu.
                tvWorkItems.ContextMenuStrip = null;
            }
            SetToolbarState();
        }

        private void ActionPropertyValueChanged()
        {
        }

        /// <summary>
        /// Removes the selected server node and its TfsServer from the configuration after the user
        /// confirms; the menu is only attached to server nodes, and the type checks enforce that.
        /// </summary>
        private void ActionRemoveServer()
        {
            object selectedTag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);
            if (null == selectedTag)
            {
                throw new InvalidOperationException("Selected tag is null.");
            }
            if (false == (selectedTag is TfsServer))
            {
                throw new InvalidOperationException("Selected tag is invalid type.");
            }
            if (MessageBox.Show(this, "Are you sure you want to remove the selected Team Foundation Server?", "TFS Work Item Explorer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                return;
            }

            // Removing the node takes its whole subtree with it, so the server's projects,
            // templates and queries leave the tree together.
            tvWorkItems.BeginUpdate();
            tvWorkItems.SelectedNode.Remove();
            tvWorkItems.EndUpdate();

            _tfsConfiguration.Servers.Remove(selectedTag as TfsServer);
            // The grid may still show the removed server, so it is cleared.
            pgNode.SelectedObject = null;
            SetToolbarState();
        }

        /// <summary>
        /// Removes the selected project node, then finds its owning server in the configuration by
        /// matching the project's ServerUrl, and drops the project from that server's list.
        /// </summary>
        private void ActionRemoveProject()
        {
            object selectedTag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);
            if (null == selectedTag)
            {
                throw new InvalidOperationException("Selected tag is null.");
            }
            if (false == (selectedTag is TfsProject))
            {
                throw new InvalidOperationException("Selected tag is invalid type.");
            }
            if (MessageBox.Show(this, "Are you sure you want to remove the selected Team Foundation Project?", "TFS Work Item Explorer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                return;
            }

            tvWorkItems.BeginUpdate();
            tvWorkItems.SelectedNode.Remove();
            tvWorkItems.EndUpdate();

            Uri serverUrl = new Uri((selectedTag as TfsProject).ServerUrl);
            // Matching is done by URL against the configuration rather than by using the parent
            // tree node's tag.
            TfsServer server = TfsServer.FindServer(_tfsConfiguration.Servers.ToArray(), serverUrl);
            if (null == server)
            {
                throw new InvalidOperationException("Server not found in user settings: " + (selectedTag as TfsProject).ServerUrl);
            }

            server.Projects.Remove(selectedTag as TfsProject);
            SetToolbarState();
        }

        /// <summary>
        /// Clears the grid first because it may hold objects from the old configuration; the
        /// current configuration is saved and the service disposed before a fresh service reloads
        /// it and rebuilds the tree.
        /// </summary>
        private void ActionReloadConfiguration()
        {
            pgNode.SelectedObject = null;
            UnloadConfiguration();
            LoadConfiguration();
            SetToolbarState();
        }

        /// <summary>
        /// Shows the server dialog and, on OK, copies its settings into a new TfsServer, which is
        /// added to the configuration and the tree only if no configured server has the same Url.
        /// </summary>
        private void ActionAddTfsServer()
        {
            DialogResult result = DialogResult.Cancel;
            TfsServerForm tfsServerForm = new TfsServerForm();
            TfsServer tfsServer = new TfsServer();

            result = tfsServerForm.ShowDialog(this);

            if (DialogResult.OK == result)
            {
                tfsServer.UseDefaultCredentials = tfsServerForm.UseDefaultCredentials;
                tfsServer.HostName = tfsServerForm.HostName;
                tfsServer.Port = tfsServerForm.Port;
                tfsServer.Protocol = tfsServerForm.Protocol;
                // Domain, user name and password are copied only when default credentials are
                // turned off; otherwise they stay at the new object's defaults.
                if (false == tfsServerForm.UseDefaultCredentials)
                {
                    tfsServer.DomainName = tfsServerForm.DomainName;
                    tfsServer.UserName = tfsServerForm.UserName;
                    tfsServer.Password = tfsServerForm.Password;
                }

                // The duplicate check uses the Url the TfsServer builds from protocol, host and
                // port, so two entries differing only in those parts count as different servers.
                if (null != TfsServer.FindServer(_tfsConfiguration.Servers.ToArray(), tfsServer.Url))
                {
                    MessageBox.Show(this, "The Team Foundation Server with the specified URL already exists.\n" + tfsServer.Url.ToString(), "TFS Work Item Explorer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    _tfsConfiguration.Servers.Add(tfsServer);

                    tvWorkItems.BeginUpdate();
                    AppendTfsServerToTreeView(tfsServer);
                    tvWorkItems.EndUpdate();
                }
            }

            // The dialog is disposed whether it was confirmed or cancelled.
            tfsServerForm.Dispose();
            tfsServerForm = null;

            SetToolbarState();
        }

        /// <summary>
        /// Fetches the selected server's projects in the background, lets the user choose some,
        /// then adds each new one under the server node, asks for its template file and adds a
        /// template or missing-template node below it.
        /// </summary>
        private void ActionAddTfsProject()
        {
            object selectedTag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);
            if (null == selectedTag)
            {
                throw new InvalidOperationException("Selected tag is null.");
            }
            if (false == (selectedTag is TfsServer))
            {
                throw new InvalidOperationException("Selected tag is invalid type.");
            }

            TfsServer tfsServer = selectedTag as TfsServer;

            TfsProject[] tfsProjects = null;
            // The flag disables the toolbar while the background dialog runs; the list arrives
            // through the captured tfsProjects variable, and the task's results output is not
            // read.
            _inAsyncOperation = true;
            SetToolbarState();
            object results;
            BackgroundTaskForm.Show(this, "Retrieving a list of Team Foundation Projects from the specified Team Foundation Server...", new AsyncMethodInvocation(parameter =>
                                                                                                                                                                     {
                                                                                                                                                                         tfsProjects = _service.GetProjects(tfsServer);
                                                                                                                                                                         return null;
                                                                                                                                                                     }
                                                   ), null, out results);
            _inAsyncOperation = false;
            SetToolbarState();

            // A null or empty list ends the action, whether the server returned nothing or the
            // call left the variable unset.
            if ((null == tfsProjects) || (0 == tfsProjects.Length))
            {
                MessageBox.Show(this, "No Team Foundation Projects were retrieved from the specified Team Foundation Server.", "TFS Work Item Explorer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                SetToolbarState();
                return;
            }

            DialogResult result = DialogResult.Cancel;
            TfsProjectForm tfsProjectForm = new TfsProjectForm();
            tfsProjectForm.AvailableTfsProjects = tfsProjects;
            // The dialog receives the servers already configured along with the available
            // projects.
            tfsProjectForm.CurrentTfsServers = _tfsConfiguration.Servers.ToArray();

            result = tfsProjectForm.ShowDialog(this);

            if (DialogResult.OK == result)
            {
                tfsProjects = tfsProjectForm.SelectedTfsProjects;
                if ((null != tfsProjects) && (tfsProjects.Length > 0))
                {
                    // A single BeginUpdate covers the whole loop, so the tree repaints once after
                    // all projects and any message boxes in between.
                    tvWorkItems.BeginUpdate();
                    foreach (TfsProject p in tfsProjects)
                    {
                        // The duplicate check searches the projects of every configured server by
                        // project Uri, not just the selected server's projects.
                        if (null != TfsProject.FindProject(_tfsConfiguration.Servers.ToArray(), p.Uri))
                        {
                            MessageBox.Show(this, "The Team Foundation Project with the specified URL already exists.\n" + p.Uri.ToString(), "TFS Work Item Explorer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                        else
                        {
                            tfsServer.Projects.Add(p);

                            // The selected node is still the server node here, because the type
                            // checks above required a TfsServer tag.
                            TreeNode tn = AppendTfsProjectToTreeView(tvWorkItems.SelectedNode, p);

                            // Clearing the name keeps one project's file choice from being offered
                            // for the next project.
                            dlgOpen.FileName = "";
                            if (DialogResult.OK == dlgOpen.ShowDialog(this))
                            {
                                // If the dialog is cancelled, the project keeps whatever
                                // TemplatePath it already had.
                                p.TemplatePath = dlgOpen.FileName;
                            }

                            // Templates are loaded synchronously on the UI thread, unlike the
                            // project list.
                            Template template = _service.GetProjectTemplate(tfsServer, p);
                            if (null != template)
                            {
                                AppendTemplateToTreeView(tn, template);
                            }
                            else
                            {
                                AppendMissingTemplateToTreeView(tn);
                            }
                        }
                    }

                    tvWorkItems.EndUpdate();
                }
            }

            tfsProjectForm.Dispose();
            tfsProjectForm = null;

            SetToolbarState();
        }

        /// <summary>
        /// Copies the selected work item's attachments and links into arrays for a modal dialog and
        /// disposes the dialog when it closes.
        /// </summary>
        private void ActionViewWorkItemLinksAndAttachments()
        {
            object selectedTag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);
            if (null == selectedTag)
            {
                throw new InvalidOperationException("Selected tag is null.");
            }
            if (false == (selectedTag is WorkItem))
            {
                throw new InvalidOperationException("Selected tag is invalid type.");
            }

            WorkItem workItem = selectedTag as WorkItem;
            TfsWorkItemLinksAndAttachmentsForm workItemLinksAndAttachmentsForm = new TfsWorkItemLinksAndAttachmentsForm();

            workItemLinksAndAttachmentsForm.WorkItemAttachments = workItem.WorkItemAttachments.ToArray();
            workItemLinksAndAttachmentsForm.WorkItemLinks = workItem.WorkItemLinks.ToArray();
            
            workItemLinksAndAttachmentsForm.ShowDialog(this);

            workItemLinksAndAttachmentsForm.Dispose();
            workItemLinksAndAttachmentsForm = null;
        }

        /// <summary>
        /// Runs the selected query in up to two background steps: it first asks which fields need
        /// user-chosen values, prompts for them, then executes the query and rebuilds the node's
        /// children from the returned work items.
        /// </summary>
        private void ActionExecuteWorkItemQuery()
        {
            object tag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);

            TreeNode node = tvWorkItems.SelectedNode;
            Query query = (Query)tag;
            WorkItem[] workItems = null;
            WorkItemField[] workItemFields = null;
            AsyncMethodInvocation amiEx = null;
            DialogResult result = DialogResult.Cancel;

            tvWorkItems.BeginUpdate();
            // Old results are removed before anything else, so a cancelled prompt or a failed run
            // leaves the query node empty.
            node.Nodes.Clear();
            tvWorkItems.EndUpdate();

            _inAsyncOperation = true;
            SetToolbarState();

            // Generation counting from the root: for a query directly under a template the branch
            // is server, project, template, query, a count of 4, so going up 3 reaches the server
            // and going up 2 reaches the project.
            TfsServer tfsServer = (TfsServer)GetSelectedTagAtGeneration(node, GetBranchGenerationCount(node) - 1);
            TfsProject tfsProject = (TfsProject)GetSelectedTagAtGeneration(node, GetBranchGenerationCount(node) - 2);
            // Field values from the work items above this query, outermost first, feed the query's
            // parameter substitution.
            Dictionary<string, object>[] fieldHierarchy = GetFieldHierarchy(node);
            
            object results;

            amiEx = new AsyncMethodInvocation(delegate(object parameter)
                                                  {
                                                      workItemFields = _service.GetQueryChoiceParameterFields(tfsServer, tfsProject, query);
                                                      return null;
                                                  }
                               );
            BackgroundTaskForm.Show(this, "Executing work item query against Team Foundation Server...", amiEx, null, out results);

            Dictionary<string, object> userDefinedChoices = new Dictionary<string, object>();
            // With no choice fields, the query runs with an empty choices dictionary and no prompt
            // is shown.
            if (null != workItemFields && workItemFields.Length > 0)
            {
                QueryParameterEntryForm queryParamEntryForm = new QueryParameterEntryForm();

                queryParamEntryForm.WorkItemFields = workItemFields;

                result = queryParamEntryForm.ShowDialog(this);

                // The dialog is disposed before its result is checked; the chosen values remain on
                // the WorkItemField objects it edited.
                queryParamEntryForm.Dispose();
                queryParamEntryForm = null;

                // Only Cancel aborts; any other dialog result continues to execution.
                if (DialogResult.Cancel == result)
                {
                    // The early return must clear the flag itself, since the code that normally
                    // clears it below is skipped.
                    _inAsyncOperation = false;
                    SetToolbarState();
                    return;
                }

                foreach (WorkItemField field in workItemFields)
                {
                    // Dictionary.Add throws on a repeated key, so choice fields must have distinct
                    // names.
                    userDefinedChoices.Add(field.Name, field.Value);
                }
            }

            amiEx = new AsyncMethodInvocation(delegate(object parameter)
                                                  {
                                                      workItems = _service.ExecuteQuery(tfsServer, tfsProject, query, fieldHierarchy, userDefinedChoices);
                                                      return null;
                                                  }
                               );
            BackgroundTaskForm.Show(this, "Executing work item query against Team Foundation Server...", amiEx, null, out results);

            tvWorkItems.BeginUpdate();
            // workItems stays null when the task failed, whose message the user has seen; the
            // node is then left empty.
            if (null != workItems)
            {
                ClearAndAddWorkItemsFromQueryToTreeView(node, query, workItems);
                node.Expand();
            }
            tvWorkItems.EndUpdate();

            _inAsyncOperation = false;
            SetToolbarState();
        }

        /// <summary>
        /// Confirms with the user, then saves or discards local changes to the selected work item
        /// through the service in the background, and refreshes the node, its text and the grid
        /// afterwards.
        /// </summary>
        private void ActionSyncWorkItem(bool saveChanges)
        {
            if (saveChanges == false)
            {
                if (MessageBox.Show(this, "Are you sure you want to discard any changes to the selected work item?", "TFS Work Item Explorer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    return;
                }
            }
            else
            {
                if (MessageBox.Show(this, "Are you sure you want to save changes to the selected work item?", "TFS Work Item Explorer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    return;
                }
            }

            object tag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);
            TreeNode node = tvWorkItems.SelectedNode;
            // The work item context menu is the only caller, so the tag is cast directly.
            WorkItem workItem = (WorkItem)tag;
            AsyncMethodInvocation amiEx = null;
            // Starts as Success, so if the background call sets nothing no conflict message
            // appears.
            WorkItemSyncResult syncResult = WorkItemSyncResult.Success;

            _inAsyncOperation = true;
            SetToolbarState();

            TfsServer tfsServer = (TfsServer)GetSelectedTagAtGeneration(node, GetBranchGenerationCount(node) - 1);
            TfsProject tfsProject = (TfsProject)GetSelectedTagAtGeneration(node, GetBranchGenerationCount(node) - 2);
            Dictionary<string, object>[] fieldHierarchy = GetFieldHierarchy(node);

            amiEx = new AsyncMethodInvocation(delegate(object parameter)
                                                  {
                                                      syncResult = _service.SyncWorkItem(tfsServer, tfsProject, workItem, saveChanges);
                                                      return null;
                                                  }
                               );
            object results;
            BackgroundTaskForm.Show(this, "Synchronizing work item with the Team Foundation Server...", amiEx, null, out results);

            // The tag is reassigned to the same work item instance that the service was given.
            node.Tag = null;
            node.Tag = workItem;

            pgNode.SelectedObject = null;
            // The grid is rebound to a newly requested property container for the synced work
            // item.
            pgNode.SelectedObject = workItem.GetCustomPropertyContainer();

            // Text reads title then ID, for example title "Fix login" and ID 42 give "Fix login -
            // 42".
            node.Text = String.Format("{1} - {0}", workItem.ID, workItem.Title);

            _inAsyncOperation = false;
            SetToolbarState();

            // The conflict warning applies only to saves; a discard with a conflict result shows
            // nothing.
            if (saveChanges && syncResult == WorkItemSyncResult.Conflict)
            {
                MessageBox.Show(this, "There was a version conflict between the local work item version and the server work item version.\nPlease refresh the work item which will discard your local changes, reapply the work item edits, and attempt to save again.", "TFS Work Item Explorer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        #endregion

        #region UTILITIES

        /// <summary>
        /// Returns the Tag of the node reached by stepping up generationZeroBased parents from
        /// tnCurrent; 0 is the node itself. A null node is allowed only for generation 0, which
        /// returns null, so callers can ask about an empty selection.
        /// </summary>
        internal static object GetSelectedTagAtGeneration(TreeNode tnCurrent, int generationZeroBased)
        {
            if (null == tnCurrent && generationZeroBased != 0)
            {
                throw new InvalidOperationException();
            }
            if (null == tnCurrent && generationZeroBased == 0)
            {
                return null;
            }

            // Example: on a work item node (server, project, template, query, work item), generation
            // 4 lands on the server node.
            for (int currentGeneration = 0; currentGeneration < generationZeroBased; currentGeneration++)
            {
                if (tnCurrent != null)
                {
                    tnCurrent = tnCurrent.Parent;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            // Valid generations run from 0 to the branch count minus 1; asking for the branch
            // count itself steps past the root.
            return tnCurrent.Tag;
        }

        /// <summary>
        /// Counts the nodes from tnCurrent up to the root, both included; a root server node gives
        /// 1 and a query under its template gives 4.
        /// </summary>
        internal static int GetBranchGenerationCount(TreeNode tnCurrent)
        {
            if (null == tnCurrent)
            {
                throw new InvalidOperationException();
            }

            int found = 0;
            while (tnCurrent != null)
            {
                found++;
                tnCurrent = tnCurrent.Parent;
            }

            return found;
        }

        /// <summary>
        /// Recomputes the enabled state of the three toolbar buttons from the current selection and
        /// the async flag; called at the end of almost every action.
        /// </summary>
        private void SetToolbarState()
        {
            object selectedTag = MainForm.GetSelectedTagAtGeneration(tvWorkItems.SelectedNode, 0);

            // Reload Configuration
            btnReloadConfiguration.Enabled = _inAsyncOperation == false;

            // Add Team Foundation Server
            btnAddTfsServer.Enabled = (_inAsyncOperation == false);

            // Add Team Foundation Project
            btnAddTfsProject.Enabled = ((null != selectedTag) && (selectedTag is TfsServer)) && (_inAsyncOperation == false);
        }

        /// <summary>
        /// Each load creates a new service and reads the configuration through it before the tree
        /// is rebuilt from that configuration.
        /// </summary>
        private void LoadConfiguration()
        {
            _service = new WorkItemService();
            _tfsConfiguration = _service.LoadTfsConfiguration();

            tvWorkItems.BeginUpdate();
            ClearAndAddServersAndProjectsToTreeView();
            tvWorkItems.EndUpdate();
        }

        /// <summary>
        /// Saving must come before Dispose, because the save goes through the service that is
        /// released next.
        /// </summary>
        private void UnloadConfiguration()
        {
            _service.SaveTfsConfiguration(_tfsConfiguration);
            _tfsConfiguration = null;
            _service.Dispose();
            _service = null;
        }

        /// <summary>
        /// Walks from tnCurrent toward the root, skipping query nodes and collecting each work
        /// item's field values until the template node is reached, then returns them outermost
        /// first. For a query under work item A under a query under the template, the result is A's
        /// fields alone; for a template node it is empty.
        /// </summary>
        private Dictionary<string, object>[] GetFieldHierarchy(TreeNode tnCurrent)
        {
            if (null == tnCurrent)
            {
                throw new ArgumentNullException("tnCurrent");
            }

            List<Dictionary<string, object>> stack = new List<Dictionary<string, object>>();

            int totalGenerations = GetBranchGenerationCount(tnCurrent);
            for (int currentGeneration = 0; currentGeneration < totalGenerations; currentGeneration++)
            {
                object tag = GetSelectedTagAtGeneration(tnCurrent, currentGeneration);
                if (tag is Template)
                {
                    // The template marks the top of the work item levels, so the server and
                    // project above it are never examined.
                    break;
                }
                else if (tag is Query)
                {
                    continue;
                }
                else if (tag is WorkItem)
                {
                    WorkItem currentWorkItem = tag as WorkItem;
                    Dictionary<string, object> dict = new Dictionary<string, object>();

                    // A work item with no field collection still contributes an empty dictionary,
                    // keeping one entry per work item level.
                    if (null != currentWorkItem.WorkItemFields)
                    {
                        foreach (KeyValuePair<string, WorkItemField> kvp in currentWorkItem.WorkItemFields)
                        {
                            dict.Add(kvp.Key, kvp.Value.Value);
                        }
                    }
                    // Inserting at the front reverses the walk order, so index 0 holds the work
                    // item nearest the template.
                    stack.Insert(0, dict);
                }
                else
                {
                    // A missing-template node or any other tag below the template ends the walk
                    // with this exception.
                    throw new InvalidOperationException("Invalid node encountered.");
                }
            }

            return stack.ToArray();
        }

        /// <summary>
        /// Server nodes are always tree roots and show the host name.
        /// </summary>
        private TreeNode AppendTfsServerToTreeView(TfsServer tfsServer)
        {
            if (null == tfsServer)
            {
                throw new ArgumentNullException("tfsServer");
            }
            TreeNode tnServer = new TreeNode(tfsServer.HostName);
            tnServer.Tag = tfsServer;
            tnServer.ImageIndex = 0;
            tnServer.SelectedImageIndex = 0;
            tvWorkItems.Nodes.Add(tnServer);
            return tnServer;
        }

        /// <summary>
        /// Adds a project node labelled with its project name under the given parent.
        /// </summary>
        private TreeNode AppendTfsProjectToTreeView(TreeNode tnParent, TfsProject tfsProject)
        {
            if (null == tnParent)
            {
                throw new ArgumentNullException("tnParent");
            }
            if (null == tfsProject)
            {
                throw new ArgumentNullException("tfsProject");
            }
            TreeNode tn = new TreeNode(tfsProject.ProjectName);
            tn.Tag = tfsProject;
            tn.ImageIndex = 1;
            tn.SelectedImageIndex = 1;
            tnParent.Nodes.Add(tn);
            return tn;
        }

        private TreeNode AppendTemplateToTreeView(TreeNode tnParent, Template template)
        {
            if (null == tnParent)
            {
                throw new ArgumentNullException("tnParent");
            }
            if (null == template)
            {
                throw new ArgumentNullException("template");
            }
            TreeNode tn = new TreeNode(string.Format("{0}", template.Title));
            tn.Tag = template;
            tn.ImageIndex = 2;
            tn.SelectedImageIndex = 2;
            tnParent.Nodes.Add(tn);
            return tn;
        }

        /// <summary>
        /// The plain object tag keeps this placeholder from matching any model type, so it gets no
        /// grid properties and no context menu.
        /// </summary>
        private TreeNode AppendMissingTemplateToTreeView(TreeNode tnParent)
        {
            if (null == tnParent)
            {
                throw new ArgumentNullException("tnParent");
            }
            TreeNode tn = new TreeNode("Template file was not found.");
            tn.Tag = new object();
            tn.ImageIndex = 2;
            tn.SelectedImageIndex = 2;
            tnParent.Nodes.Add(tn);
            return tn;
        }

        /// <summary>
        /// Work item nodes use the same "title - ID" text that ActionSyncWorkItem writes after a
        /// sync.
        /// </summary>
        private TreeNode AppendWorkItemToTreeView(TreeNode tnParent, WorkItem workItem)
        {
            if (null == tnParent)
            {
                throw new ArgumentNullException("tnParent");
            }
            if (null == workItem)
            {
                throw new ArgumentNullException("workItem");
            }
            TreeNode tn = new TreeNode(String.Format("{1} - {0}", workItem.ID, workItem.Title));
            tn.Tag = workItem;
            tn.ImageIndex = 4;
            tn.SelectedImageIndex = 4;
            tnParent.Nodes.Add(tn);
            return tn;
        }

        /// <summary>
        /// Adds a query node whose text is the query title passed through
        /// ExpressionEvaluator.ReplaceParameters, together with the project's global parameters and
        /// the field values of the work items above the parent.
        /// </summary>
        private TreeNode AppendQueryToTreeView(TreeNode tnParent, Query query)
        {
            if (null == tnParent)
            {
                throw new ArgumentNullException("tnParent");
            }
            if (null == query)
            {
                throw new ArgumentNullException("query");
            }
            
            // For a template parent the hierarchy is empty, so only the global parameters are
            // passed for top-level queries.
            Dictionary<string, object>[] fieldHierarchy = GetFieldHierarchy(tnParent);
            if (null == fieldHierarchy)
            {
                throw new NullReferenceException("fieldHierarchy");
            }
            
            Dictionary<string, object> globalParameters;
            // The parent's branch count is used, so going up count minus 1 reaches the server and
            // count minus 2 reaches the project, just as for a query node.
            TfsServer tfsServer = (TfsServer) GetSelectedTagAtGeneration(tnParent, GetBranchGenerationCount(tnParent) - 1);
            TfsProject tfsProject = (TfsProject)GetSelectedTagAtGeneration(tnParent, GetBranchGenerationCount(tnParent) - 2);
            globalParameters = _service.GetGlobalParameters(tfsServer, tfsProject);
            if (null == globalParameters)
            {
                throw new NullReferenceException("globalParameters");
            }

            TreeNode tn = new TreeNode(ExpressionEvaluator.ReplaceParameters(query.Title, globalParameters, fieldHierarchy));
            tn.Tag = query;
            tn.ImageIndex = 3;
            tn.SelectedImageIndex = 3;
            tnParent.Nodes.Add(tn);
            return tn;
        }

        /// <summary>
        /// Rebuilds the whole tree from the configuration as server, project, then template with
        /// its top-level queries, using a placeholder node where the service returns no template.
        /// </summary>
        private void ClearAndAddServersAndProjectsToTreeView()
        {
            tvWorkItems.Nodes.Clear();

            // With no configuration loaded the tree is simply left empty.
            if (null != _tfsConfiguration)
            {
                TreeNode tnServer;
                TreeNode tnProject;
                Template template;
                TreeNode tnTemplate;
                foreach (TfsServer tfsServer in _tfsConfiguration.Servers)
                {
                    tnServer = AppendTfsServerToTreeView(tfsServer);
                    if (null != tfsServer.Projects)
                    {
                        foreach (TfsProject tfsProject in tfsServer.Projects)
                        {
                            tnProject = AppendTfsProjectToTreeView(tnServer, tfsProject);

                            // Templates are requested from the service for each project during the
                            // rebuild.
                            template = _service.GetProjectTemplate(tfsServer, tfsProject);
                            if (null != template)
                            {
                                tnTemplate = AppendTemplateToTreeView(tnProject, template);

                                if (null != template.Queries)
                                {
                                    foreach (Query query in template.Queries)
                                    {
                                        AppendQueryToTreeView(tnTemplate, query);
                                    }
                                }
                            }
                            else
                            {
                                tnTemplate = AppendMissingTemplateToTreeView(tnProject);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the query node's children with one node per returned work item and adds a copy
        /// of each of the query's sub-queries under every work item, so the sub-query titles can
        /// use that item's field values.
        /// </summary>
        private void ClearAndAddWorkItemsFromQueryToTreeView(TreeNode tnParent, Query query, WorkItem[] workItems)
        {
            if (null == tnParent)
            {
                throw new ArgumentNullException("tnParent");
            }
            if (null == query)
            {
                throw new ArgumentNullException("query");
            }
            if (null == workItems)
            {
                throw new ArgumentNullException("workItems");
            }

            tnParent.Nodes.Clear();

            if (workItems != null)
            {
                TreeNode tnWorkItem;
                foreach (WorkItem wi in workItems)
                {
                    tnWorkItem = AppendWorkItemToTreeView(tnParent, wi);
                    // Sub-queries are added only one level deep here; they get their own work
                    // items when they are executed.
                    if (null != query.Queries)
                    {
                        foreach (Query q in query.Queries)
                        {
                            AppendQueryToTreeView(tnWorkItem, q);
                        }
                    }
                }
            }
        }

        #endregion

 
    }

}
