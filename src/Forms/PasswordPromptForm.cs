/*
 * Modal password prompts whose OK and Cancel buttons carry DialogResult values. Clicking either,
 * or pressing Enter or Escape, closes a dialog shown with ShowDialog with that result, and the
 * caller then reads Password. LocalUserPasswordForm only fills in a title and a message naming the
 * user.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PIVPN.WindowsManager.Forms
{
    /// <summary>
    /// Modal prompt for one password; OK sets DialogResult.OK and Password holds the text.
    /// </summary>
    public class PasswordPromptForm : BaseForm
    {
        private Label lblMessage;
        private TextBox txtPassword;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Read straight from the text box each time, so read it after ShowDialog returns and
        /// before the form is disposed.
        /// </summary>
        public string Password => txtPassword.Text;

        public PasswordPromptForm(string title, string message)
        {
            lblMessage = new Label { Text = message, Location = new Point(12, 12), Size = new Size(400, 48) };
            txtPassword = new TextBox { Location = new Point(15, 66), Width = 395, PasswordChar = '•' };
            btnOk = new Button { Text = "OK", Location = new Point(254, 100), Width = 75, DialogResult = DialogResult.OK };
            btnCancel = new Button { Text = "Cancel", Location = new Point(335, 100), Width = 75, DialogResult = DialogResult.Cancel };

            Text = title;
            ClientSize = new Size(424, 136);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Centres on the owner passed to ShowDialog.
            StartPosition = FormStartPosition.CenterParent;
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblMessage, txtPassword, btnOk, btnCancel });
        }
    }

    /// <summary>
    /// Asks the password of an imported local-user profile's owner.
    /// </summary>
    public class LocalUserPasswordForm : PasswordPromptForm
    {
        public LocalUserPasswordForm(string userName)
            : base("Local user password", "Set the password of local user '" + userName + "' for this profile.")
        {
        }
    }
}
