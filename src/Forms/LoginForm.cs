/*
 * Checks a user name and password against one profile and on success hides itself and opens the
 * manager window for that profile. Local-user profiles compare the input with a credentials file
 * read through Dpapi.Unprotect. Directory profiles bind to LDAP, find the account by
 * sAMAccountName and match it against the owner, which is stored as User: or Group: followed by a
 * name. Every refusal is an exception, which the click handler shows while the form stays open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PIVPN.WindowsManager.Services;
using PIVPN.WindowsManager.Utils;

namespace PIVPN.WindowsManager.Forms
{
    /// <summary>
    /// Asks the user name and password of the profile's owner and opens MainForm on success.
    /// </summary>
    public class LoginForm : BaseForm
    {
        private readonly string _profileId;
        private readonly ProfileManager _pm = new ProfileManager();

        private Label lblHeader;
        private Label lblUser;
        private TextBox txtUser;
        private Label lblPass;
        private TextBox txtPass;
        private Label lblStatus;
        private Button btnLogin;
        private Button btnCancel;

        public LoginForm(string profileId)
        {
            _profileId = profileId;
            InitializeComponent();
            // When the profile can't be loaded the header keeps its default text, and logging in
            // then fails with Profile not found.
            var profile = _pm.LoadProfile(profileId);
            if (profile != null)
                lblHeader.Text = "Log in to " + profile.DisplayName + " (" + profile.Role + ", " + profile.Identity + ")";
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            lblStatus.Text = string.Empty;
            Cursor = Cursors.WaitCursor;
            try
            {
                Authenticate(txtUser.Text.Trim(), txtPass.Text);
            }
            catch (Exception ex)
            {
                // The form stays open so the credentials can be corrected.
                lblStatus.Text = "Login failed: " + ex.Message;
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            Hide();
            var main = new MainForm(_profileId);
            // The login form is only hidden, so closing the manager window closes it as well.
            main.FormClosed += (s, a) => Close();
            main.Show();
        }

        /// <summary>
        /// Throws with the reason when the credentials do not open this profile.
        /// </summary>
        internal void Authenticate(string user, string password)
        {
            var profile = _pm.LoadProfile(_profileId) ?? throw new Exception("Profile not found.");
            // A user name of only spaces is refused, but the password is only checked for being
            // empty, so a password of spaces goes on.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
                throw new Exception("Enter user name and password.");

            if (profile.Identity == IdentityType.LocalUser)
            {
                var credsPath = Path.Combine(_pm.GetProfilePath(_profileId), "local.creds");
                var creds = File.Exists(credsPath) ? Dpapi.Unprotect(File.ReadAllText(credsPath)) : string.Empty;
                // The unprotected text must equal user:password exactly, case included, so input
                // ops and pw matches only ops:pw. An absent file gives an empty string, which
                // always fails.
                if (creds.Length == 0 || creds != user + ":" + password)
                    throw new Exception("Wrong user name or password.");
                return;
            }

            var ldap = _pm.LoadLdap(_profileId);
            var bindUser = RegistrationForm.NormalizeBindUser(user, ldap.BaseDn);
            var svc = new LdapService();
            svc.QuickBind(ldap.Url, bindUser, password);

            // sAMAccountName is the name without its domain part (user@domain or DOMAIN\user).
            var sam = user.Contains("\\") ? user.Substring(user.LastIndexOf('\\') + 1) : user.Split('@')[0];
            var filter = "(sAMAccountName=" + AdObjectPickerForm.EscapeLdap(sam) + ")";
            // Only the first entry of Item1 is used, and no entry at all refuses the account.
            var me = svc.TestAndQuery(ldap.Url, bindUser, password, ldap.BaseDn, filter).Item1.FirstOrDefault()
                ?? throw new Exception("User not found in the directory.");

            // A missing owner becomes empty, matches neither prefix and so leaves allowed false.
            var owner = profile.OwnerUserOrGroup ?? string.Empty;
            var userPrefix = AdObjectType.User + ":";
            var groupPrefix = AdObjectType.Group + ":";
            bool allowed = false;
            if (owner.StartsWith(userPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var principal = owner.Substring(userPrefix.Length);
                // Owner User:ops admits an account whose DN, sAMAccountName or display name is
                // ops, compared without case, so OPS matches too.
                allowed = new[] { me.Dn, me.SamAccountName, me.DisplayName }
                    .Any(v => string.Equals(v, principal, StringComparison.OrdinalIgnoreCase));
            }
            else if (owner.StartsWith(groupPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var principal = owner.Substring(groupPrefix.Length);
                // The group principal has to equal one entry of MemberOf, ignoring case, in the
                // same form in which MemberOf lists it.
                allowed = me.MemberOf.Any(g => string.Equals(g, principal, StringComparison.OrdinalIgnoreCase));
            }

            if (!allowed)
                throw new Exception("User '" + user + "' is not authorized for this profile.");
        }

        private void InitializeComponent()
        {
            lblHeader = new Label { Text = "Log in", Font = new Font("Segoe UI", 11f, FontStyle.Bold), Location = new Point(12, 12), Size = new Size(400, 24) };
            lblUser = new Label { Text = "User name:", Location = new Point(12, 50), AutoSize = true };
            txtUser = new TextBox { Location = new Point(110, 48), Width = 300 };
            lblPass = new Label { Text = "Password:", Location = new Point(12, 80), AutoSize = true };
            txtPass = new TextBox { Location = new Point(110, 78), Width = 300, PasswordChar = '•' };
            lblStatus = new Label { Location = new Point(12, 110), Size = new Size(400, 36), ForeColor = Color.DarkRed };
            btnLogin = new Button { Text = "Login", Location = new Point(254, 150), Width = 75 };
            btnLogin.Click += btnLogin_Click;
            btnCancel = new Button { Text = "Cancel", Location = new Point(335, 150), Width = 75 };
            btnCancel.Click += (s, e) => Close();

            Text = "Pi-VPN Manager - Login";
            ClientSize = new Size(424, 186);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            AcceptButton = btnLogin;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblHeader, lblUser, txtUser, lblPass, txtPass, lblStatus, btnLogin, btnCancel });
        }
    }
}
