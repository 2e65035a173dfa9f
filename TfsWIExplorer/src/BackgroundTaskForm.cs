/*
 * Runs a delegate on a worker thread behind a modal progress window and hands its result back to
 * the caller. Show stores the method and parameter in fields and then blocks in ShowDialog.
 * Showing the window raises Shown, and that handler starts the worker. The worker stores either a
 * result or an exception, then posts Close to the GUI thread, which ends ShowDialog. Show then
 * reads both fields, disposes the window and reports any error.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TfsWIExplorer
{
    /// <summary>
    /// A modal window that shows a message while a method runs on a worker thread, and closes when
    /// the method ends.
    /// </summary>
    public class BackgroundTaskForm : System.Windows.Forms.Form
    {
        private Label lblMessage;
        private ProgressBar pbWorking;

        /// <summary>
        /// These fields must be set before ShowDialog, because the Shown handler starts the worker
        /// that reads them.
        /// </summary>
        private AsyncMethodInvocation _method;
        private object _parameter;
        /// <summary>
        /// The worker thread writes these two fields, and Show reads them only after ShowDialog
        /// returns, which follows the posted Close.
        /// </summary>
        private object _results;
        private Exception _exception;

        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.pbWorking = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(12, 9);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(360, 40);
            this.lblMessage.TabIndex = 0;
            // 
            // pbWorking
            // 
            this.pbWorking.Location = new System.Drawing.Point(12, 56);
            this.pbWorking.Name = "pbWorking";
            this.pbWorking.Size = new System.Drawing.Size(360, 16);
            this.pbWorking.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.pbWorking.TabIndex = 1;
            // 
            // BackgroundTaskForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 84);
            this.ControlBox = false;
            this.Controls.Add(this.pbWorking);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "BackgroundTaskForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "TFS Work Item Explorer";
            this.Shown += new System.EventHandler(this.BackgroundTaskForm_Shown);
            this.ResumeLayout(false);
        }

        public BackgroundTaskForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows message while method runs with parameter, and hands back its return value. When the
        /// method throws, the user is shown the exception's message and results is null.
        /// </summary>
        public static void Show(IWin32Window owner, string message, AsyncMethodInvocation method, object parameter, out object results)
        {
            BackgroundTaskForm backgroundTaskForm = new BackgroundTaskForm();
            backgroundTaskForm.lblMessage.Text = message;
            backgroundTaskForm._method = method;
            backgroundTaskForm._parameter = parameter;

            // This blocks until the worker posts Close, so the method starts only once the window
            // is visible.
            backgroundTaskForm.ShowDialog(owner);

            results = backgroundTaskForm._results;
            // The exception is read before Dispose so its message can still be shown after the
            // window is gone.
            Exception exception = backgroundTaskForm._exception;
            backgroundTaskForm.Dispose();
            backgroundTaskForm = null;

            if (null != exception)
            {
                MessageBox.Show(owner, exception.Message, "TFS Work Item Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #region EVENT HANDLERS

        private void BackgroundTaskForm_Shown(object sender, EventArgs e)
        {
            ActionStart();
        }

        #endregion

        #region APPLICATION ACTIONS

        /// <summary>
        /// Runs the method on a worker thread, which closes the window through the GUI thread when
        /// it ends.
        /// </summary>
        private void ActionStart()
        {
            Thread worker = new Thread(() =>
            {
                try
                {
                    _results = _method(_parameter);
                }
                catch (Exception ex)
                {
                    _exception = ex;
                }
                // Close is posted with BeginInvoke because it must run on the GUI thread, and it
                // is reached after both success and failure.
                BeginInvoke(new MethodInvoker(Close));
            });
            // A background thread does not keep the process running at exit.
            worker.IsBackground = true;
            worker.Start();
        }

        #endregion
    }
}
