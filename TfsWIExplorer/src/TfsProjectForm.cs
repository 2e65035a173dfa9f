using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TfsWIExplorer.Shared.ObjectModel;

namespace TfsWIExplorer
{
    /// <summary>
    /// Lets the user tick the server's projects to add; projects already configured are not offered.
    /// </summary>
    public class TfsProjectForm : System.Windows.Forms.Form
    {
        private Label lblProjects;
        private CheckedListBox clbProjects;
        private Button btnOK;
        private Button btnCancel;

        private TfsProject[] _availableTfsProjects;
        private TfsServer[] _currentTfsServers;

        private void InitializeComponent()
        {
            this.lblProjects = new System.Windows.Forms.Label();
            this.clbProjects = new System.Windows.Forms.CheckedListBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblProjects
            // 
            this.lblProjects.Location = new System.Drawing.Point(12, 9);
            this.lblProjects.Name = "lblProjects";
            this.lblProjects.Size = new System.Drawing.Size(328, 13);
            this.lblProjects.Text = "Team Foundation Projects to add:";
            // 
            // clbProjects
            // 
            this.clbProjects.CheckOnClick = true;
            this.clbProjects.DisplayMember = "ProjectName";
            this.clbProjects.Location = new System.Drawing.Point(12, 28);
            this.clbProjects.Name = "clbProjects";
            this.clbProjects.Size = new System.Drawing.Size(328, 184);
            this.clbProjects.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(184, 222);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(265, 222);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // TfsProjectForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(352, 257);
            this.Controls.Add(this.lblProjects);
            this.Controls.Add(this.clbProjects);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TfsProjectForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Team Foundation Projects";
            this.Load += new System.EventHandler(this.TfsProjectForm_Load);
            this.ResumeLayout(false);
        }

        public TfsProjectForm()
        {
            InitializeComponent();
        }

        public TfsProject[] AvailableTfsProjects
        {
            get { return _availableTfsProjects; }
            set { _availableTfsProjects = value; }
        }

        public TfsServer[] CurrentTfsServers
        {
            get { return _currentTfsServers; }
            set { _currentTfsServers = value; }
        }

        /// <summary>
        /// The projects the user ticked.
        /// </summary>
        public TfsProject[] SelectedTfsProjects
        {
            get
            {
                List<TfsProject> selected = new List<TfsProject>();
                // CheckedItems holds only TfsProject objects, because ActionLoad adds nothing
                // else.
                foreach (TfsProject p in clbProjects.CheckedItems)
                    selected.Add(p);
                return selected.ToArray();
            }
        }

        #region EVENT HANDLERS

        private void TfsProjectForm_Load(object sender, EventArgs e)
        {
            ActionLoad();
        }

        #endregion

        #region APPLICATION ACTIONS

        /// <summary>
        /// Runs on Load, so both arrays must be set before the form is shown. A null
        /// AvailableTfsProjects throws here.
        /// </summary>
        private void ActionLoad()
        {
            // Clearing first keeps a second load from listing projects twice.
            clbProjects.Items.Clear();
            foreach (TfsProject p in _availableTfsProjects)
            {
                // Projects are matched by Uri across every current server, not by name.
                if (null == TfsProject.FindProject(_currentTfsServers, p.Uri))
                    clbProjects.Items.Add(p);
            }
        }

        #endregion
    }
}
