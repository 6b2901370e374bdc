using System;
using System.Windows.Forms;

namespace Telvanor.WebPart.Setup
{
    /// <summary>
    /// The wizard's first step and its root form: closing it ends the setup.
    /// </summary>
    public class frm01Start : frmMaster2
    {
        /// <summary>
        /// Set before the application exits on purpose, so no exit confirmation is shown.
        /// </summary>
        public bool preventAppExitMessage = false;

        public frm01Start()
        {
            RootForm = this;

            lblStepTitle.Text = "Welcome to Telvanor OLAPCharts for SharePoint 2010 Setup";
            Label lblInfo = new Label();
            lblInfo.Location = new System.Drawing.Point(24, 80);
            lblInfo.Size = new System.Drawing.Size(480, 60);
            lblInfo.Text = "This wizard deploys the OLAPCharts solution to a SharePoint web application, activates its feature and imports your license key." +
                Environment.NewLine + Environment.NewLine + "Click Next to continue.";
            Controls.Add(lblInfo);

            btnPrevious.Enabled = false;
            btnNext.Click += new EventHandler(btnNext_Click);
            this.FormClosing += new FormClosingEventHandler(frm01Start_FormClosing);
        }

        void btnNext_Click(object sender, EventArgs e)
        {
            frm07Install install = new frm07Install();
            install.RootForm = this;
            install.Show();
            this.Hide();
        }

        /// <summary>
        /// Shows the step before the given one; the start step is the only one before the install step.
        /// </summary>
        public void MovePrevious(Form form)
        {
            this.Show();
        }

        void frm01Start_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!preventAppExitMessage &&
                MessageBox.Show("Do you want to exit the setup?", "Telvanor OLAPCharts Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        }
    }
}
