/*
 * Registers a profile either as an admin, using a local user and password or Active Directory over
 * LDAP with a chosen principal, or as a user by importing an encrypted package. The radio buttons
 * drive ApplyRoleUi and ToggleAd, which show, hide, enable and disable the field groups. ToggleAd
 * also clears _chosen, so any identity or role change forces a new AD test. btnTest_Click queries
 * LDAP and stores the principal picked in SelectAdPrincipalForm in _chosen. btnSave_Click then
 * calls SaveAdminProfile or SaveUserProfileFromImport, which rely on that state, and closes the
 * form only on success. Every failure ends in a message box instead of escaping the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Services;
using PIVPN.WindowsManager.Utils;

namespace PIVPN.WindowsManager.Forms
{
    public class RegistrationForm : BaseForm
    {
        /// <summary>
        /// AD principal picked during the last successful test. Every ToggleAd call resets it to
        /// null, and SaveAdminProfile refuses an AD save while it is null.
        /// </summary>
        private AdPrincipalInfo _chosen;

        private IContainer components;
        private RadioButton rbLocal;
        private RadioButton rbAd;
        private RadioButton rbAdmin;
        private RadioButton rbUser;
        private TextBox txtUser;
        private TextBox txtPass;
        private TextBox txtPass2;
        private TextBox txtLdapUrl;
        private TextBox txtBaseDn;
        private TextBox txtBind;
        private TextBox txtBindPwd;
        private TextBox txtFilter;
        private GroupBox gbImport;
        private TextBox txtImportFile;
        private Button btnBrowseImport;
        private TextBox txtImportPwd;
        private Button btnTest;
        private Button btnSave;
        private Button btnCancel;
        private Label lblHeader;
        private Label lblSubtitle;
        private Label lblLocalUser;
        private Label lblLocalPwd;
        private Label lblLocalPwd2;
        private Label lblLdapUrl;
        private Label lblBaseDn;
        private Label lblBind;
        private Label lblBindPwd;
        private Label lblFilter;
        private Label lblImportFile;
        private Label lblImportPwd;
        private GroupBox gbIdentity;
        private GroupBox gbRole;
        private GroupBox gbLocal;
        private GroupBox gbAd;
        private ToolTip tips;
        private ErrorProvider errors;

        public RegistrationForm()
        {
            // Must run first, because every control used below is created there.
            InitializeComponent();

            // --- Icon setup (loaded at runtime) ---
            try
            {
                // The icon is resolved relative to the application base directory. A missing or
                // unreadable file is only logged to the console, and the form keeps its default
                // icon.
                var icoPath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "Icons", "1-c74b514a.ico"
                );

                if (System.IO.File.Exists(icoPath))
                {
                    this.Icon = new System.Drawing.Icon(icoPath);
                }
                else
                {
                    Console.WriteLine("[WARN] Icon not found: " + icoPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ICON ERROR] " + ex.Message);
            }

            // Cue banners & initial UI state
            Utils.CueBanner.Set(txtUser, "Username");
            Utils.CueBanner.Set(txtPass, "Password");
            Utils.CueBanner.Set(txtPass2, "Confirm");
            Utils.CueBanner.Set(txtLdapUrl, "ldap://dc1:389 or ldaps://dc1:636");
            Utils.CueBanner.Set(txtBaseDn, "DC=example,DC=local");
            Utils.CueBanner.Set(txtBind, "user@domain or DOMAIN\\user");
            Utils.CueBanner.Set(txtBindPwd, "Bind password");
            Utils.CueBanner.Set(txtFilter, "(objectClass=user) or (memberOf=CN=VPNUsers,...)");

            // Import widgets
            Utils.CueBanner.Set(txtImportFile, "Select package file (.pivpncfg / .json)");
            Utils.CueBanner.Set(txtImportPwd, "Package password / unlock code");

            // Both buttons are already checked in InitializeComponent, before their handlers were
            // attached, so these assignments raise no CheckedChanged. The explicit ToggleAd and
            // ApplyRoleUi calls set the starting enabled and visible state.
            rbLocal.Checked = true;
            rbAdmin.Checked = true;
            ToggleAd(false);
            ApplyRoleUi();
        }

        /// <summary>
        /// Switching identity also unchecks the sibling button, which raises its own
        /// CheckedChanged. Acting only when this button became checked keeps the switch to a single
        /// ToggleAd call.
        /// </summary>
        private void rbLocal_CheckedChanged(object sender, EventArgs e)
        {
            if (rbLocal.Checked)
            {
                ToggleAd(false);
                ApplyRoleUi();
            }
        }

        private void rbAd_CheckedChanged(object sender, EventArgs e)
        {
            if (rbAd.Checked)
            {
                ToggleAd(true);
                ApplyRoleUi();
            }
        }

        /// <summary>
        /// As with the identity handlers, only the newly checked role button refreshes the layout.
        /// </summary>
        private void rbAdmin_CheckedChanged(object sender, EventArgs e)
        {
            if (rbAdmin.Checked)
                ApplyRoleUi();
        }

        private void rbUser_CheckedChanged(object sender, EventArgs e)
        {
            if (rbUser.Checked)
                ApplyRoleUi();
        }

        /// <summary>
        /// Admin shows both credential groups and keeps the identity choice usable. User disables
        /// the identity choice and shows only gbImport, which sits at the same location and size as
        /// gbLocal.
        /// </summary>
        private void ApplyRoleUi()
        {
            // Admin: local-user OR AD admin setup
            if (rbAdmin.Checked)
            {
                gbIdentity.Enabled = true;

                gbLocal.Visible = true;
                gbAd.Visible = true;
                gbImport.Visible = false;

                // Re-apply the AD enable/disable state
                ToggleAd(rbAd.Checked);
                // ToggleAd clears _chosen, so returning to Admin discards any principal picked
                // before the role change.
                return;
            }

            // User: always import an encrypted package (no manual creation)
            gbIdentity.Enabled = false;

            gbLocal.Visible = false;
            gbAd.Visible = false;
            gbImport.Visible = true;
        }

        /// <summary>
        /// The LDAP and local fields are mutually exclusive. True enables the five LDAP boxes and
        /// disables the three local ones, and false does the reverse.
        /// </summary>
        private void ToggleAd(bool enableAd)
        {
            txtBindPwd.Enabled = txtFilter.Enabled = txtBind.Enabled = txtBaseDn.Enabled = txtLdapUrl.Enabled = enableAd;
            txtPass.Enabled = txtPass2.Enabled = txtUser.Enabled = !enableAd;

            // Any selection from an earlier test no longer matches the current inputs, so it is
            // dropped.
            _chosen = null;
        }

        /// <summary>
        /// Validates the LDAP inputs, normalizes the bind user, and runs the query with the cleaned
        /// filter. The bind password is neither trimmed nor required here, although
        /// SaveAdminProfile does require it.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            try
            {
                if (!rbAd.Checked)
                {
                    MessageBox.Show("Select 'Active Directory' to run the test.");
                    return;
                }

                var url = txtLdapUrl.Text.Trim();
                var baseDn = txtBaseDn.Text.Trim();
                var bind = txtBind.Text.Trim();
                var pwd = txtBindPwd.Text;

                if (string.IsNullOrWhiteSpace(url)) throw new Exception("LDAP URL missing.");
                if (string.IsNullOrWhiteSpace(baseDn)) throw new Exception("Base DN missing.");
                if (string.IsNullOrWhiteSpace(bind)) throw new Exception("Bind user missing.");

                var bindUser = NormalizeBindUser(bind, baseDn);

                var ldap = new LdapService();
                var userFilter = GetSafeFilter(txtFilter.Text);

                // TestAndQuery returns two collections, and both go to the picker. A result counts
                // as found when their combined count is above zero. The filter box is left
                // unchanged in this branch, since the user's own filter produced these results.
                var diag = ldap.TestAndQuery(url, bindUser, pwd, baseDn, userFilter);
                if (diag.Item1.Count + diag.Item2.Count > 0)
                {
                    using (var dlg = new SelectAdPrincipalForm(diag.Item1, diag.Item2))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            _chosen = dlg.Selected;
                            MessageBox.Show("Selected: " + _chosen.Type + " - " + _chosen.DisplayName);
                        }
                    }
                    return;
                }

                // This runs only when the user's filter returned nothing. It falls back in order
                // to all users, then all groups, then any object. The first non-empty result opens
                // the picker and ends the test; a pick from it puts that filter in the box, so the
                // query the principal came from is the one saved.
                const string allUsersFilter = "(&(objectCategory=person)(objectClass=user))";
                var diag2 = ldap.TestAndQuery(url, bindUser, pwd, baseDn, allUsersFilter);
                if (diag2.Item1.Count + diag2.Item2.Count > 0)
                {
                    using (var dlg = new SelectAdPrincipalForm(diag2.Item1, diag2.Item2))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            _chosen = dlg.Selected;
                            txtFilter.Text = allUsersFilter;
                            MessageBox.Show("Selected: " + _chosen.Type + " - " + _chosen.DisplayName);
                        }
                    }
                    return;
                }

                const string allGroupsFilter = "(objectCategory=group)";
                var diag3 = ldap.TestAndQuery(url, bindUser, pwd, baseDn, allGroupsFilter);
                if (diag3.Item1.Count + diag3.Item2.Count > 0)
                {
                    using (var dlg = new SelectAdPrincipalForm(diag3.Item1, diag3.Item2))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            _chosen = dlg.Selected;
                            txtFilter.Text = allGroupsFilter;
                            MessageBox.Show("Selected: " + _chosen.Type + " - " + _chosen.DisplayName);
                        }
                    }
                    return;
                }

                // Results from this last query are not offered for selection. They only decide
                // which diagnostic to show: base DN reachable but the filter selects nothing, or
                // no results at all.
                const string anyObjectsFilter = "(cn=*)";
                var diag4 = ldap.TestAndQuery(url, bindUser, pwd, baseDn, anyObjectsFilter);
                if (diag4.Item1.Count + diag4.Item2.Count > 0)
                {
                    MessageBox.Show(
                        "The Base DN is reachable but the filter does not select users/groups.\n" +
                        "Try narrowing the OU or changing the filter.",
                        "LDAP diagnostics",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                else
                {
                    MessageBox.Show(
                        "The query returned no results.\n" +
                        "Verify Base DN, bind user permissions and filter.",
                        "LDAP test error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                }
            }
            catch (Exception ex)
            {
                // Both the validation exceptions thrown above and LDAP failures end in this single
                // message.
                MessageBox.Show("LDAP test error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The role decides which save path runs. Close is reached only if that path returns
        /// without throwing, so a validation error keeps the form open with its inputs intact.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                if (rbAdmin.Checked)
                {
                    // Local OR AD admin
                    SaveAdminProfile();
                    MessageBox.Show("The admin profile has been created successfully. The application will now close to apply the changes.", "Profile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // User import
                    SaveUserProfileFromImport();
                    MessageBox.Show("User profile imported successfully. The application will now close to apply the changes.", "Profile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SaveAdminProfile()
        {
            // The "N" format gives 32 hex digits without hyphens. The identity comes from the
            // identity radio buttons.
            var p = new Profile
            {
                ProfileId = Guid.NewGuid().ToString("N"),
                Identity = rbLocal.Checked ? IdentityType.LocalUser : IdentityType.ActiveDirectory,
                Role = Role.Admin
            };

            if (p.Identity == IdentityType.LocalUser)
            {
                // Whitespace-only values are rejected, but accepted passwords are compared and
                // stored exactly as typed, including any surrounding spaces.
                if (string.IsNullOrWhiteSpace(txtUser.Text)) throw new Exception("Username missing.");
                if (string.IsNullOrWhiteSpace(txtPass.Text)) throw new Exception("Password missing.");
                if (string.IsNullOrWhiteSpace(txtPass2.Text)) throw new Exception("Confirm password missing.");
                if (txtPass.Text != txtPass2.Text) throw new Exception("Passwords do not match.");

                // Both fields get the untrimmed username.
                p.DisplayName = p.OwnerUserOrGroup = txtUser.Text;

                var mgr = new ProfileManager();
                mgr.SaveProfile(p);

                // The credentials file goes under the profile root for the newly saved id, after
                // SaveProfile has run.
                var credsPath = Path.Combine(Paths.CurrentProfileRoot(p.ProfileId), "local.creds");
                // The plain text is the username, a colon, then the password. It is passed through
                // Dpapi.Protect and written as text.
                var fileContent = Dpapi.Protect(txtUser.Text + ":" + txtPass.Text);
                File.WriteAllText(credsPath, fileContent);
            }
            else
            {
                var url = txtLdapUrl.Text.Trim();
                var baseDn = txtBaseDn.Text.Trim();
                var bind = txtBind.Text.Trim();
                var pwd = txtBindPwd.Text;

                if (string.IsNullOrWhiteSpace(url)) throw new Exception("LDAP URL missing.");
                if (string.IsNullOrWhiteSpace(baseDn)) throw new Exception("Base DN missing.");
                if (string.IsNullOrWhiteSpace(bind)) throw new Exception("Bind user missing.");
                if (string.IsNullOrWhiteSpace(pwd)) throw new Exception("Bind password missing.");
                // _chosen is set only by a confirmed pick in the test dialog, so saving an AD
                // admin requires a test with a selection in the current identity state.
                if (_chosen == null) throw new Exception("Run AD test first and select a user or group.");

                var bindUser = NormalizeBindUser(bind, baseDn);

                // The owner reference falls back from Dn to DisplayName to SamAccountName. For
                // example, a principal with Type "Group" and Dn "CN=VPNUsers,DC=example,DC=local"
                // gives the owner "Group:CN=VPNUsers,DC=example,DC=local".
                var sel = _chosen.Dn;
                if (string.IsNullOrWhiteSpace(sel)) sel = _chosen.DisplayName;
                if (string.IsNullOrWhiteSpace(sel)) sel = _chosen.SamAccountName;

                // The display name is the bind text as entered (trimmed), not the normalized bind
                // user.
                p.DisplayName = bind;
                p.OwnerUserOrGroup = _chosen.Type + ":" + sel;

                var cfg = new LdapConfig
                {
                    Url = url,
                    BaseDn = baseDn,
                    BindDn = bindUser,
                    BindPassword = pwd,
                    Filter = GetSafeFilter(txtFilter.Text),
                    UseSsl = url.StartsWith("ldaps://", StringComparison.OrdinalIgnoreCase),
                    TimeoutSec = 15
                };

                var mgr = new ProfileManager();
                mgr.SaveProfile(p);
                // The LDAP settings are stored under the id of the profile saved just before.
                mgr.SaveLdap(p.ProfileId, cfg);
            }
        }

        private void SaveUserProfileFromImport()
        {
            // The path is trimmed, but the unlock code is passed exactly as typed.
            var src = (txtImportFile.Text ?? "").Trim();
            var pwd = txtImportPwd.Text;

            if (string.IsNullOrWhiteSpace(src))
                throw new Exception("Select the configuration file to import.");
            if (!File.Exists(src))
                throw new Exception("The specified file does not exist.");
            if (string.IsNullOrWhiteSpace(pwd))
                throw new Exception("Enter the package password / unlock code.");

            // The import returns the new profile's id. The profile is then loaded back by that id
            // to confirm it is readable before the local password step.
            var importedProfileId = ConfigImportService.ImportFromEncryptedFile(src, pwd);

            // Ensure it exists on disk (defensive)
            var mgr = new ProfileManager();
            var profile = mgr.LoadProfile(importedProfileId);
            if (profile == null)
                throw new Exception("Imported profile not found on disk.");

            // If exported as LocalUser, prompt for password now and bind it.
            if (profile.Identity == IdentityType.LocalUser && !string.IsNullOrWhiteSpace(profile.OwnerUserOrGroup))
            {
                // The owner may be stored as "LocalUser:alice" or just "alice". The prefix is
                // stripped without regard to case, so both give "alice". A name that is blank
                // after trimming skips the prompt, and the profile is kept without a local.creds
                // file.
                var rawOwner = profile.OwnerUserOrGroup;
                var uname = rawOwner;
                if (rawOwner.StartsWith("LocalUser:", StringComparison.OrdinalIgnoreCase))
                    uname = rawOwner.Substring("LocalUser:".Length);

                uname = (uname ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(uname))
                {
                    using (var dlg = new LocalUserPasswordForm(uname))
                    {
                        dlg.StartPosition = FormStartPosition.CenterParent;
                        var result = dlg.ShowDialog(this);

                        // A cancelled dialog or a blank password aborts the save with an error.
                        // The package has already been imported by this point, so its profile is
                        // removed again and a retry starts clean.
                        if (result != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.Password))
                        {
                            // Deletes recursively, removing the whole imported profile directory.
                            Directory.Delete(Paths.CurrentProfileRoot(importedProfileId), true);
                            throw new Exception("Local password setup cancelled by user.");
                        }

                        // Same file name and "user:password" content format as the local admin
                        // path.
                        var credsPath = Path.Combine(Paths.CurrentProfileRoot(importedProfileId), "local.creds");
                        var fileContent = Dpapi.Protect(uname + ":" + dlg.Password);
                        File.WriteAllText(credsPath, fileContent);
                    }
                }
            }
        }

        /// <summary>
        /// Warns, then closes without saving anything.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Cannot proceed without a profile.");
            Close();
        }

        internal static string NormalizeBindUser(string rawUser, string baseDn)
        {
            // If it already contains @ or \ we leave it as is
            var user = (rawUser ?? "").Trim();
            if (string.IsNullOrEmpty(user))
                return user;

            if (user.Contains("@") || user.Contains("\\"))
                return user;

            // Create the UPN suffix from the DNs DC=...
            // Example: DC=example,DC=local -> example.local
            var parts = (baseDn ?? string.Empty)
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(3))
                .ToArray();

            // Non-DC parts are dropped. For example, "OU=Svc,DC=example,DC=local" gives
            // "example.local". With no DC parts, the suffix is empty and the user is returned as
            // is.
            var upnSuffix = string.Join(".", parts);
            if (string.IsNullOrEmpty(upnSuffix))
                return user;

            return user + "@" + upnSuffix;
        }

        /// <summary>
        /// Trims the filter, repairs some misspellings, and swaps in a default users-or-groups
        /// filter when the input is empty, is (objectClass=*), or has unbalanced parentheses.
        /// </summary>
        private string GetSafeFilter(string raw)
        {
            var f = (raw ?? "").Trim();

            // Simple typo fix
            f = Regex.Replace(f, @"\bobjectC(?:alss|lasse|las)\b", "objectClass");

            // If nothing or "*" then default sensible
            if (string.IsNullOrWhiteSpace(f) || string.Equals(f, "(objectClass=*)", StringComparison.OrdinalIgnoreCase))
                return "(|(&(objectCategory=person)(objectClass=user))(objectCategory=group))";

            // Basic structure check: balanced enough for LDAP filter
            var openCount = 0;
            // Only the net count of parentheses is compared, not their order, so ")(" totals zero
            // and passes.
            foreach (var ch in f)
            {
                if (ch == '(') openCount++;
                else if (ch == ')') openCount--;
            }

            // For example, "(objectClass=user" ends with a count of 1 and gets the default filter.
            if (openCount != 0)
                return "(|(&(objectCategory=person)(objectClass=user))(objectCategory=group))";

            return f;
        }

        private void btnBrowseImport_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Select configuration file";
                // Offers two entries: the package extensions, or all files.
                dlg.Filter = "Pi-VPN packages (*.pivpncfg;*.json)|*.pivpncfg;*.json|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    txtImportFile.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// The components container owns the tooltip and error provider created in
        /// InitializeComponent.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code. Radio handlers are attached after the initial Checked values,
        /// so construction fires none of them. Enter triggers Save and Escape triggers Cancel
        /// through AcceptButton and CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            SuspendLayout();

            ClientSize = new Size(720, 540);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Profile registration";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);

            tips = new ToolTip(components)
            {
                AutomaticDelay = 200,
                AutoPopDelay = 8000,
                ReshowDelay = 100,
                ShowAlways = true
            };

            errors = new ErrorProvider(components)
            {
                BlinkStyle = ErrorBlinkStyle.NeverBlink,
                ContainerControl = this
            };

            // Header
            lblHeader = new Label
            {
                Text = "Profile registration",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(10, 8, 0, 0),
                TabStop = false
            };

            lblSubtitle = new Label
            {
                Text = "Create or modify credentials for the current profile.",
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(12, 0, 0, 10),
                TabStop = false
            };

            // Identity type
            gbIdentity = new GroupBox
            {
                Text = "Identity type",
                Location = new Point(20, 70),
                Size = new Size(300, 60),
                TabIndex = 0
            };
            rbLocal = new RadioButton
            {
                Text = "Local user",
                Location = new Point(15, 25),
                AutoSize = true,
                TabIndex = 0,
                Checked = true
            };
            rbAd = new RadioButton
            {
                Text = "Active Directory",
                Location = new Point(150, 25),
                AutoSize = true,
                TabIndex = 1
            };
            rbLocal.CheckedChanged += rbLocal_CheckedChanged;
            rbAd.CheckedChanged += rbAd_CheckedChanged;
            gbIdentity.Controls.AddRange(new Control[] { rbLocal, rbAd });

            // Role
            gbRole = new GroupBox
            {
                Text = "Role",
                Location = new Point(340, 70),
                Size = new Size(200, 60),
                TabIndex = 1
            };
            rbAdmin = new RadioButton
            {
                Text = "Admin",
                Location = new Point(15, 25),
                AutoSize = true,
                Checked = true
            };
            rbUser = new RadioButton
            {
                Text = "User",
                Location = new Point(90, 25),
                AutoSize = true
            };
            rbAdmin.CheckedChanged += rbAdmin_CheckedChanged;
            rbUser.CheckedChanged += rbUser_CheckedChanged;
            gbRole.Controls.AddRange(new Control[] { rbAdmin, rbUser });

            // Local user credentials
            gbLocal = new GroupBox
            {
                Text = "Local user credentials",
                Location = new Point(20, 150),
                Size = new Size(660, 140),
                TabIndex = 2
            };
            lblLocalUser = new Label { Text = "Username:", Location = new Point(20, 30), AutoSize = true };
            txtUser = new TextBox { Location = new Point(160, 28), Width = 300 };
            lblLocalPwd = new Label { Text = "Password:", Location = new Point(20, 60), AutoSize = true };
            txtPass = new TextBox { Location = new Point(160, 58), Width = 300, PasswordChar = '•' };
            lblLocalPwd2 = new Label { Text = "Confirm password:", Location = new Point(20, 90), AutoSize = true };
            txtPass2 = new TextBox { Location = new Point(160, 88), Width = 300, PasswordChar = '•' };
            gbLocal.Controls.AddRange(new Control[] { lblLocalUser, txtUser, lblLocalPwd, txtPass, lblLocalPwd2, txtPass2 });

            // Active Directory configuration
            gbAd = new GroupBox
            {
                Text = "Active Directory configuration",
                Location = new Point(20, 310),
                Size = new Size(660, 190),
                TabIndex = 3
            };
            lblLdapUrl = new Label { Text = "LDAP URL:", Location = new Point(20, 30), AutoSize = true };
            txtLdapUrl = new TextBox { Location = new Point(160, 28), Width = 460 };
            lblBaseDn = new Label { Text = "Base DN:", Location = new Point(20, 60), AutoSize = true };
            txtBaseDn = new TextBox { Location = new Point(160, 58), Width = 460 };
            lblBind = new Label { Text = "Bind user:", Location = new Point(20, 90), AutoSize = true };
            txtBind = new TextBox { Location = new Point(160, 88), Width = 460 };
            lblBindPwd = new Label { Text = "Bind password:", Location = new Point(20, 120), AutoSize = true };
            txtBindPwd = new TextBox { Location = new Point(160, 118), Width = 460, PasswordChar = '•' };
            lblFilter = new Label { Text = "Filter:", Location = new Point(20, 150), AutoSize = true };
            txtFilter = new TextBox { Location = new Point(160, 148), Width = 320 };
            btnTest = new Button { Text = "Test AD Query", Location = new Point(500, 146), Width = 120 };
            btnTest.Click += btnTest_Click;
            gbAd.Controls.AddRange(new Control[]
            {
                lblLdapUrl, txtLdapUrl, lblBaseDn, txtBaseDn, lblBind, txtBind,
                lblBindPwd, txtBindPwd, lblFilter, txtFilter, btnTest
            });

            // Import from file
            gbImport = new GroupBox
            {
                Text = "Import from file",
                Location = new Point(20, 150),
                Size = new Size(660, 140),
                TabIndex = 4,
                Visible = false
            };
            lblImportFile = new Label { Text = "Configuration file:", Location = new Point(20, 30), AutoSize = true };
            txtImportFile = new TextBox { Location = new Point(160, 28), Width = 360 };
            btnBrowseImport = new Button { Text = "Browse...", Location = new Point(530, 26), Width = 100 };
            btnBrowseImport.Click += btnBrowseImport_Click;
            lblImportPwd = new Label { Text = "Password / Unlock code:", Location = new Point(20, 70), AutoSize = true };
            txtImportPwd = new TextBox { Location = new Point(160, 68), Width = 300, PasswordChar = '•' };
            gbImport.Controls.AddRange(new Control[] { lblImportFile, txtImportFile, btnBrowseImport, lblImportPwd, txtImportPwd });

            // Buttons
            btnSave = new Button
            {
                Text = "Save",
                Width = 100,
                Location = new Point(460, 500),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnSave.Click += btnSave_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Width = 100,
                Location = new Point(580, 500),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnCancel.Click += btnCancel_Click;

            AcceptButton = btnSave;
            CancelButton = btnCancel;

            Controls.Add(lblHeader);
            Controls.Add(lblSubtitle);
            Controls.Add(gbIdentity);
            Controls.Add(gbRole);
            Controls.Add(gbLocal);
            Controls.Add(gbAd);
            Controls.Add(gbImport);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);

            ResumeLayout(false);
        }
    }
}
