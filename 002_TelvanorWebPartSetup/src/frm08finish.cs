/*
 * Final wizard page: it reports and logs the outcome from Globals.InstallationSuccessfull, and it
 * turns Cancel into the only visible button, labelled Finish. On finish, if the launch box is
 * ticked, it opens Internet Explorer at localhost on Globals.Port, then sets preventCloseMessage
 * here and on RootForm and exits the application.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace Telvanor.WebPart.Setup
{
    public partial class frm08finish : frmMaster2
    {
        public frm08finish()
        {
            InitializeComponent();

            if (Globals.InstallationSuccessfull)
            {
                lblInfo.Text = "Telvanor AnalysisPortal installed successfully!";
                SetupLog.Log("AnalysisPortal installed successfully");
                // The launch option is offered only after a successful install; on failure it
                // stays hidden, as set in the designer.
                chkOpenApplication.Visible = true;
            }
            else
            {
                lblInfo.Text = "Telvanor AnalysisPortal failed to install!";
                SetupLog.Log("AnalysisPortal failed to install");
            }

            this.btnNext.Visible = false;
            this.btnPrevious.Visible = false;
            this.btnCancel.Text = "Finish";

            // btnNext is hidden above, so Finish reaches btnCancel_Click; both handlers do the
            // same work.
            btnNext.Click += new EventHandler(btnNext_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);

            lblStepTitle.Text = "Installation completed.";
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            if (chkOpenApplication.Checked)
            {
                System.Diagnostics.Process.Start(
                    "IEXPLORE.EXE",
                    "http://localhost:" + Globals.Port.ToString());
            }

            // Both flags are set before Application.Exit, so they are already in place while the
            // forms close.
            preventCloseMessage = true;
            RootForm.preventAppExitMessage = true;
            Application.Exit();
        }

        void btnNext_Click(object sender, EventArgs e)
        {
            if (chkOpenApplication.Checked)
            {
                System.Diagnostics.Process.Start(
               "IEXPLORE.EXE",
               "http://localhost:" + Globals.Port.ToString());
            }

            preventCloseMessage = true;
            RootForm.preventAppExitMessage = true;
            Application.Exit();
        }
    }
}
