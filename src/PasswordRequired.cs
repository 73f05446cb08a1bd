using System;
using System.Windows.Forms;

namespace QFWizard
{
    /// <summary>
    /// Asks what to do with a programmer that is locked with a password. Action stays
    /// ABORT_CONFIG unless a button chooses otherwise, so closing the form any other way aborts.
    /// </summary>
    public partial class PasswordRequired : Form
    {
        public enum LOCKED_ACTION { ABORT_CONFIG, REFORMAT, USE_PASSWORD };
        public LOCKED_ACTION Action = LOCKED_ACTION.ABORT_CONFIG;
        public string Password = "";

        public PasswordRequired()
        {
            InitializeComponent();
        }

        private void btnUnlock_Click(object sender, EventArgs e)
        {
            Password = txtPassword.Text;
            Action = LOCKED_ACTION.USE_PASSWORD;
            Close();
        }

        private void btnReformat_Click(object sender, EventArgs e)
        {
            Action = LOCKED_ACTION.REFORMAT;
            Close();
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            Action = LOCKED_ACTION.ABORT_CONFIG;
            Close();
        }
    }
}
