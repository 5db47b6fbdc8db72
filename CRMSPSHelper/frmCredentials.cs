/*
 * Sign-in dialog built entirely in code at a fixed size. The caller sets the site text and any
 * known values through the properties, shows the dialog modally and reads the values back, since
 * each property goes straight to a control. OK and Cancel close it with their DialogResult, also
 * through Enter and Escape, and nothing is checked before it closes.
 */
using System.Windows.Forms;

namespace CRMSPSHelper
{
    /// <summary>
    /// Asks for the user name, password and domain of a site, with "remember me".
    /// </summary>
    public class frmCredentials : Form
    {
        private readonly Label lblSite = new Label { Left = 10, Top = 10, Width = 280 };
        private readonly TextBox txtUser = new TextBox { Left = 100, Top = 40, Width = 190 };
        /// <summary>
        /// Typed characters are masked with the system password character, but Password still
        /// returns the plain text.
        /// </summary>
        private readonly TextBox txtPassword = new TextBox { Left = 100, Top = 70, Width = 190, UseSystemPasswordChar = true };
        private readonly Label lblDomain = new Label { Left = 10, Top = 103, Width = 85, Text = "Domain:" };
        private readonly TextBox txtDomain = new TextBox { Left = 100, Top = 100, Width = 190 };
        /// <summary>
        /// Kept apart from the controls because Visible reads false while the form is not shown, so
        /// HideDomain can be read back before ShowDialog.
        /// </summary>
        private bool hideDomain;
        private readonly CheckBox chkRemember = new CheckBox { Left = 100, Top = 130, Width = 190, Text = "Remember me" };

        public frmCredentials()
        {
            Text = "Sign in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(300, 200);
            Button ok = new Button { Text = "OK", Left = 130, Top = 165, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", Left = 215, Top = 165, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] {
                lblSite,
                new Label { Left = 10, Top = 43, Width = 85, Text = "User name:" }, txtUser,
                new Label { Left = 10, Top = 73, Width = 85, Text = "Password:" }, txtPassword,
                lblDomain, txtDomain, chkRemember, ok, cancel });
        }

        public string SiteName
        {
            get { return lblSite.Text; }
            set { lblSite.Text = value; }
        }

        public bool HideDomain
        {
            get { return hideDomain; }
            // Hiding the domain does not clear it, so Domain still returns any text set earlier.
            set { hideDomain = value; txtDomain.Visible = lblDomain.Visible = !value; }
        }

        public string UserName
        {
            get { return txtUser.Text; }
            set { txtUser.Text = value; }
        }

        public string Password
        {
            get { return txtPassword.Text; }
            set { txtPassword.Text = value; }
        }

        public string Domain
        {
            get { return txtDomain.Text; }
            set { txtDomain.Text = value; }
        }

        /// <summary>
        /// Only the checkbox state; the form itself stores nothing.
        /// </summary>
        public bool RememberMe
        {
            get { return chkRemember.Checked; }
            set { chkRemember.Checked = value; }
        }
    }
}
