using System;
using System.Windows.Forms;
using TfsWIExplorer.Shared.ObjectModel;

namespace TfsWIExplorer
{
    /// <summary>
    /// Asks for the values of a query's ${?::field} choices; each entered value lands in its field.
    /// </summary>
    public class QueryParameterEntryForm : System.Windows.Forms.Form
    {
        private Label lblParameters;
        private PropertyGrid pgParameters;
        private Button btnOK;
        private Button btnCancel;

        private WorkItemField[] _workItemFields;

        private void InitializeComponent()
        {
            this.lblParameters = new System.Windows.Forms.Label();
            this.pgParameters = new System.Windows.Forms.PropertyGrid();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblParameters
            // 
            this.lblParameters.Location = new System.Drawing.Point(12, 9);
            this.lblParameters.Name = "lblParameters";
            this.lblParameters.Size = new System.Drawing.Size(328, 13);
            this.lblParameters.Text = "Enter the values the query asks for:";
            // 
            // pgParameters
            // 
            this.pgParameters.Location = new System.Drawing.Point(12, 28);
            this.pgParameters.Name = "pgParameters";
            this.pgParameters.Size = new System.Drawing.Size(328, 184);
            this.pgParameters.TabIndex = 0;
            this.pgParameters.ToolbarVisible = false;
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
            // QueryParameterEntryForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(352, 257);
            this.Controls.Add(this.lblParameters);
            this.Controls.Add(this.pgParameters);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QueryParameterEntryForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Query Parameters";
            this.Load += new System.EventHandler(this.QueryParameterEntryForm_Load);
            this.ResumeLayout(false);
        }

        public QueryParameterEntryForm()
        {
            InitializeComponent();
        }

        public WorkItemField[] WorkItemFields
        {
            get { return _workItemFields; }
            set { _workItemFields = value; }
        }

        #region EVENT HANDLERS

        private void QueryParameterEntryForm_Load(object sender, EventArgs e)
        {
            ActionLoad();
        }

        #endregion

        #region APPLICATION ACTIONS

        /// <summary>
        /// Runs on Load, so WorkItemFields must be set before the form is shown. A later change to
        /// it does not rebuild the grid.
        /// </summary>
        private void ActionLoad()
        {
            pgParameters.SelectedObject = WorkItem.GetCustomPropertyContainer(_workItemFields);
        }

        #endregion
    }
}
