using System;
using System.Windows.Forms;
using TfsWIExplorer.Shared.ObjectModel;

namespace TfsWIExplorer
{
    /// <summary>
    /// Asks for a Team Foundation Server's address and credentials.
    /// </summary>
    public class TfsServerForm : System.Windows.Forms.Form
    {
        private Label lblHostName;
        private TextBox txtHostName;
        private Label lblPort;
        private NumericUpDown nudPort;
        private Label lblProtocol;
        private ComboBox cbProtocol;
        private CheckBox chkUseDefaultCredentials;
        private Label lblDomainName;
        private TextBox txtDomainName;
        private Label lblUserName;
        private TextBox txtUserName;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button btnOK;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.lblHostName = new System.Windows.Forms.Label();
            this.txtHostName = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.nudPort = new System.Windows.Forms.NumericUpDown();
            this.lblProtocol = new System.Windows.Forms.Label();
            this.cbProtocol = new System.Windows.Forms.ComboBox();
            this.chkUseDefaultCredentials = new System.Windows.Forms.CheckBox();
            this.lblDomainName = new System.Windows.Forms.Label();
            this.txtDomainName = new System.Windows.Forms.TextBox();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudPort)).BeginInit();
            this.SuspendLayout();
            // 
            // lblHostName
            // 
            this.lblHostName.Location = new System.Drawing.Point(12, 15);
            this.lblHostName.Name = "lblHostName";
            this.lblHostName.Size = new System.Drawing.Size(120, 13);
            this.lblHostName.Text = "Host Name:";
            // 
            // txtHostName
            // 
            this.txtHostName.Location = new System.Drawing.Point(140, 12);
            this.txtHostName.Name = "txtHostName";
            this.txtHostName.Size = new System.Drawing.Size(200, 20);
            this.txtHostName.TabIndex = 0;
            this.txtHostName.TextChanged += new System.EventHandler(this.txtHostName_TextChanged);
            // 
            // lblPort
            // 
            this.lblPort.Location = new System.Drawing.Point(12, 41);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(120, 13);
            this.lblPort.Text = "Port:";
            // 
            // nudPort
            // 
            this.nudPort.Location = new System.Drawing.Point(140, 38);
            this.nudPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudPort.Name = "nudPort";
            this.nudPort.Size = new System.Drawing.Size(80, 20);
            this.nudPort.TabIndex = 1;
            this.nudPort.Value = new decimal(new int[] { 8080, 0, 0, 0 });
            // 
            // lblProtocol
            // 
            this.lblProtocol.Location = new System.Drawing.Point(12, 67);
            this.lblProtocol.Name = "lblProtocol";
            this.lblProtocol.Size = new System.Drawing.Size(120, 13);
            this.lblProtocol.Text = "Protocol:";
            // 
            // cbProtocol
            // 
            this.cbProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbProtocol.Items.AddRange(new object[] { TfsProtocol.HTTP, TfsProtocol.HTTPS });
            this.cbProtocol.Location = new System.Drawing.Point(140, 64);
            this.cbProtocol.Name = "cbProtocol";
            this.cbProtocol.Size = new System.Drawing.Size(80, 21);
            this.cbProtocol.TabIndex = 2;
            // 
            // chkUseDefaultCredentials
            // 
            this.chkUseDefaultCredentials.Checked = true;
            this.chkUseDefaultCredentials.Location = new System.Drawing.Point(12, 91);
            this.chkUseDefaultCredentials.Name = "chkUseDefaultCredentials";
            this.chkUseDefaultCredentials.Size = new System.Drawing.Size(328, 20);
            this.chkUseDefaultCredentials.TabIndex = 3;
            this.chkUseDefaultCredentials.Text = "Use default credentials";
            this.chkUseDefaultCredentials.CheckedChanged += new System.EventHandler(this.chkUseDefaultCredentials_CheckedChanged);
            // 
            // lblDomainName
            // 
            this.lblDomainName.Location = new System.Drawing.Point(12, 120);
            this.lblDomainName.Name = "lblDomainName";
            this.lblDomainName.Size = new System.Drawing.Size(120, 13);
            this.lblDomainName.Text = "Domain:";
            // 
            // txtDomainName
            // 
            this.txtDomainName.Enabled = false;
            this.txtDomainName.Location = new System.Drawing.Point(140, 117);
            this.txtDomainName.Name = "txtDomainName";
            this.txtDomainName.Size = new System.Drawing.Size(200, 20);
            this.txtDomainName.TabIndex = 4;
            // 
            // lblUserName
            // 
            this.lblUserName.Location = new System.Drawing.Point(12, 146);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(120, 13);
            this.lblUserName.Text = "User Name:";
            // 
            // txtUserName
            // 
            this.txtUserName.Enabled = false;
            this.txtUserName.Location = new System.Drawing.Point(140, 143);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(200, 20);
            this.txtUserName.TabIndex = 5;
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(12, 172);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(120, 13);
            this.lblPassword.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Enabled = false;
            this.txtPassword.Location = new System.Drawing.Point(140, 169);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(200, 20);
            this.txtPassword.TabIndex = 6;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Enabled = false;
            this.btnOK.Location = new System.Drawing.Point(184, 205);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 7;
            this.btnOK.Text = "OK";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(265, 205);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "Cancel";
            // 
            // TfsServerForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(352, 240);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lblHostName, this.txtHostName, this.lblPort, this.nudPort, this.lblProtocol, this.cbProtocol,
            this.chkUseDefaultCredentials, this.lblDomainName, this.txtDomainName, this.lblUserName, this.txtUserName,
            this.lblPassword, this.txtPassword, this.btnOK, this.btnCancel});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TfsServerForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Team Foundation Server";
            ((System.ComponentModel.ISupportInitialize)(this.nudPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public TfsServerForm()
        {
            InitializeComponent();
            // Selecting the first protocol keeps Protocol from unboxing a null SelectedItem.
            cbProtocol.SelectedIndex = 0;
        }

        /// <summary>
        /// Trimmed, so a host name of only spaces keeps OK disabled.
        /// </summary>
        public string HostName { get { return txtHostName.Text.Trim(); } }
        /// <summary>
        /// The control limits the value to 1–65535 and allows no decimals, so the cast is exact.
        /// </summary>
        public int Port { get { return (int)nudPort.Value; } }
        public TfsProtocol Protocol { get { return (TfsProtocol)cbProtocol.SelectedItem; } }
        public bool UseDefaultCredentials { get { return chkUseDefaultCredentials.Checked; } }
        /// <summary>
        /// These three hold whatever was typed, even while UseDefaultCredentials is set.
        /// </summary>
        public string DomainName { get { return txtDomainName.Text; } }
        public string UserName { get { return txtUserName.Text; } }
        public string Password { get { return txtPassword.Text; } }

        #region EVENT HANDLERS

        private void txtHostName_TextChanged(object sender, EventArgs e)
        {
            ActionSetButtonState();
        }

        private void chkUseDefaultCredentials_CheckedChanged(object sender, EventArgs e)
        {
            ActionSetButtonState();
        }

        #endregion

        #region APPLICATION ACTIONS

        /// <summary>
        /// OK needs a host name; the credentials are entered only without default credentials.
        /// </summary>
        private void ActionSetButtonState()
        {
            // This runs only on these two events. The designer's starting state (OK off,
            // credential boxes off, box ticked) must match it.
            btnOK.Enabled = HostName.Length > 0;
            txtDomainName.Enabled = txtUserName.Enabled = txtPassword.Enabled = !UseDefaultCredentials;
        }

        #endregion
    }
}
