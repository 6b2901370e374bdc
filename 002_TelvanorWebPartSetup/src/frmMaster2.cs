using System;
using System.Windows.Forms;

namespace Telvanor.WebPart.Setup
{
    /// <summary>
    /// Base form of the wizard steps: the step title and the Previous, Next and Cancel buttons.
    /// </summary>
    public partial class frmMaster2 : Form
    {
        /// <summary>
        /// Set by a step that closes itself to move on, so that closing it does not close the wizard.
        /// </summary>
        public bool preventCloseMessage = false;

        /// <summary>
        /// The wizard's first step, which owns the application.
        /// </summary>
        public frm01Start RootForm { get; set; }

        public frmMaster2()
        {
            InitializeComponent();
        }

        protected virtual void btnCancel_Click(object sender, EventArgs e)
        {
            RootForm.Close();
        }
    }
}
