/*
 * Lists a work item's links, then its attachments, in a list box and shows the selected entry's
 * object in a property grid. Each entry is a KeyValuePair: the list shows its Key (DisplayMember
 * "Key") and its Value holds the link or attachment itself. Callers must set WorkItemLinks and
 * WorkItemAttachments before the form loads, because the Load handler enumerates both and a null
 * array throws there. The Close button returns DialogResult.OK and is both the accept and the
 * cancel button, so Enter and Escape also close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TfsWIExplorer.Shared.ObjectModel;

namespace TfsWIExplorer
{
    /// <summary>
    /// Lists a work item's links and attachments and shows the selected one, read-only, in a grid.
    /// </summary>
    public class TfsWorkItemLinksAndAttachmentsForm : System.Windows.Forms.Form
    {
        private ListBox lbItems;
        private PropertyGrid pgItem;
        private Button btnClose;

        private WorkItemLink[] _workItemLinks;
        private WorkItemAttachment[] _workItemAttachments;

        private void InitializeComponent()
        {
            this.lbItems = new System.Windows.Forms.ListBox();
            this.pgItem = new System.Windows.Forms.PropertyGrid();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbItems
            // 
            this.lbItems.DisplayMember = "Key";
            this.lbItems.Location = new System.Drawing.Point(12, 12);
            this.lbItems.Name = "lbItems";
            this.lbItems.Size = new System.Drawing.Size(260, 290);
            this.lbItems.TabIndex = 0;
            this.lbItems.SelectedIndexChanged += new System.EventHandler(this.lbItems_SelectedIndexChanged);
            // 
            // pgItem
            // 
            this.pgItem.Location = new System.Drawing.Point(282, 12);
            this.pgItem.Name = "pgItem";
            this.pgItem.Size = new System.Drawing.Size(300, 290);
            this.pgItem.TabIndex = 1;
            this.pgItem.ToolbarVisible = false;
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(507, 312);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            // 
            // TfsWorkItemLinksAndAttachmentsForm
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(594, 347);
            this.Controls.Add(this.lbItems);
            this.Controls.Add(this.pgItem);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TfsWorkItemLinksAndAttachmentsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Links and Attachments";
            this.Load += new System.EventHandler(this.TfsWorkItemLinksAndAttachmentsForm_Load);
            this.ResumeLayout(false);
        }

        public TfsWorkItemLinksAndAttachmentsForm()
        {
            InitializeComponent();
        }

        public WorkItemLink[] WorkItemLinks
        {
            get { return _workItemLinks; }
            set { _workItemLinks = value; }
        }

        public WorkItemAttachment[] WorkItemAttachments
        {
            get { return _workItemAttachments; }
            set { _workItemAttachments = value; }
        }

        #region EVENT HANDLERS

        private void TfsWorkItemLinksAndAttachmentsForm_Load(object sender, EventArgs e)
        {
            ActionLoad();
        }

        private void lbItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActionItemSelect();
        }

        #endregion

        #region APPLICATION ACTIONS

        /// <summary>
        /// Links first, then attachments, each item listed with its text and holding the object itself.
        /// </summary>
        private void ActionLoad()
        {
            // Clearing first keeps a repeated load from listing the entries twice.
            lbItems.Items.Clear();
            foreach (WorkItemLink link in _workItemLinks)
                lbItems.Items.Add(new KeyValuePair<string, object>(string.Format("Link ({0}): {1}", link.LinkType, link.ID), link));
            foreach (WorkItemAttachment attachment in _workItemAttachments)
                lbItems.Items.Add(new KeyValuePair<string, object>(string.Format("Attachment: {0}", attachment.Name), attachment));
        }

        private void ActionItemSelect()
        {
            // With no selection the grid is emptied. Otherwise the boxed KeyValuePair is unboxed
            // and its Value, not the displayed text, goes to the grid.
            pgItem.SelectedObject = (null == lbItems.SelectedItem) ? null : ((KeyValuePair<string, object>)lbItems.SelectedItem).Value;
        }

        #endregion
    }
}
