/*
 * Lets the user set the role and the authorized identity of an export package's profile, then
 * writes the whole package as a password-encrypted file. The constructor needs a package with a
 * profile: InitDefaults presets the radio buttons and text boxes from Role, Identity and the
 * prefixed OwnerUserOrGroup string, and WireEvents makes the radios drive which identity panel is
 * visible. On Export, btnExport_Click reads, validates and applies the options, clears the LDAP
 * password, asks for a path and a password, then serializes, encrypts and writes. The package is
 * changed in place before the save dialog opens, so cancelling afterwards still leaves the new
 * profile values and the cleared password on the caller's object.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Utils;
using Newtonsoft.Json;

namespace PIVPN.WindowsManager.Forms
{
    public class ExportConfigWizardForm : BaseForm
    {
        /// <summary>
        /// Package shared by every handler; the constructor guarantees it is non-null, and its
        /// Profile and Ldap objects are edited directly during export.
        /// </summary>
        private readonly ExportPackage _pkg;

        public ExportConfigWizardForm(ExportPackage pkg)
        {
            _pkg = pkg ?? throw new ArgumentNullException(nameof(pkg));
            // Controls must exist before InitDefaults sets them, and handlers are wired only
            // afterwards, so presetting Checked fires no visibility updates until the final
            // explicit call.
            InitializeComponent();
            InitDefaults();
            WireEvents();
        }

        #region init

        private void InitDefaults()
        {
            // Thrown from the constructor, so the form is never shown for a package without a
            // profile.
            if (_pkg.Profile == null)
                throw new InvalidOperationException("Pacchetto export senza profilo.");

            // Ruolo
            if (_pkg.Profile.Role == Role.Admin)
                rbRoleAdmin.Checked = true;
            else
                rbRoleUser.Checked = true;

            // Identity di default (quella del profilo), con eventuale sovra-scrittura
            if (_pkg.Profile.Identity == IdentityType.ActiveDirectory)
            {
                // default: AD user generico
                if (!string.IsNullOrWhiteSpace(_pkg.Profile.OwnerUserOrGroup))
                {
                    // Prefix checks ignore case; any other owner text, even one starting with
                    // "LocalUser:", falls to the AD user choice here.
                    if (_pkg.Profile.OwnerUserOrGroup.StartsWith("User:", StringComparison.OrdinalIgnoreCase))
                        rbAdUser.Checked = true;
                    else if (_pkg.Profile.OwnerUserOrGroup.StartsWith("Group:", StringComparison.OrdinalIgnoreCase))
                        rbAdGroup.Checked = true;
                    else // non è di tipo particolare, lo interpreto come user
                        rbAdUser.Checked = true;
                }
                else
                {
                    rbAdUser.Checked = true; // fallback
                }

                // AD choices are enabled only when the profile identity is Active Directory.
                rbAdUser.Enabled = true;
                rbAdGroup.Enabled = true;
            }
            else
            {
                // Local
                rbLocal.Checked = true;
                // AD rimangono disabilitati
                rbAdUser.Enabled = false;
                // With both AD radios disabled, UpdateIdentityPanelsVisibility will keep rbLocal
                // forced on even if the user tries to change it.
                rbAdGroup.Enabled = false;
            }

            // LDAP profile nulla: AD non disponibile
            if (_pkg.Ldap == null)
            {
                // The click handlers check Ldap again, so the warning still appears if these
                // buttons get re-enabled.
                btnBrowseAdUser.Enabled = false;
                btnBrowseAdGroup.Enabled = false;
            }

            // Mostro in textbox lo stato attuale
            if (!string.IsNullOrWhiteSpace(_pkg.Profile.OwnerUserOrGroup))
            {
                // The box to fill is chosen by prefix alone, not by the identity type, so a local
                // profile whose owner is "User:jdoe" puts "jdoe" into the hidden AD user box.
                string owner = _pkg.Profile.OwnerUserOrGroup;

                if (owner.StartsWith("LocalUser:", StringComparison.OrdinalIgnoreCase))
                {
                    txtLocalUser.Text = owner.Substring("LocalUser:".Length);
                }
                else if (owner.StartsWith("User:", StringComparison.OrdinalIgnoreCase))
                {
                    txtAdUser.Text = owner.Substring("User:".Length);
                }
                else if (owner.StartsWith("Group:", StringComparison.OrdinalIgnoreCase))
                {
                    txtAdGroupDn.Text = owner.Substring("Group:".Length);
                }
            }

            // Needed here because WireEvents runs later and setting Checked above triggered no
            // handler.
            UpdateIdentityPanelsVisibility();
        }

        private void WireEvents()
        {
            // Radio -> pannelli visibilità
            rbLocal.CheckedChanged += (_, __) => UpdateIdentityPanelsVisibility();
            // Changing the selection raises CheckedChanged on both the old and the new radio;
            // recomputing visibility twice gives the same result.
            rbAdUser.CheckedChanged += (_, __) => UpdateIdentityPanelsVisibility();
            rbAdGroup.CheckedChanged += (_, __) => UpdateIdentityPanelsVisibility();

            // Pulsanti pick AD
            btnBrowseAdUser.Click += btnBrowseAdUser_Click;
            btnBrowseAdGroup.Click += btnBrowseAdGroup_Click;

            // Buttons in basso
            btnExport.Click += btnExport_Click;
            // Cancel closes without touching the package.
            btnCancel.Click += (_, __) => Close();
        }

        /// <summary>
        /// AD panels need the radio both enabled and checked, so a checked but disabled AD radio
        /// never shows its panel.
        /// </summary>
        private void UpdateIdentityPanelsVisibility()
        {
            // sicurezza: se entrambe le AD sono disabilitate, forza Local
            if (!rbAdUser.Enabled && !rbAdGroup.Enabled)
                rbLocal.Checked = true;

            pnlLocal.Visible = rbLocal.Checked;
            pnlAdUser.Visible = (rbAdUser.Enabled && rbAdUser.Checked);
            pnlAdGroup.Visible = (rbAdGroup.Enabled && rbAdGroup.Checked);
        }

        #endregion

        #region pick AD object

        /// <summary>
        /// The picker result goes into the box by precedence: account name, then display name, then
        /// DN; if all three are blank the box keeps its text.
        /// </summary>
        private void btnBrowseAdUser_Click(object sender, EventArgs e)
        {
            if (_pkg.Ldap == null)
            {
                MessageBox.Show(
                    "Nessuna configurazione LDAP presente nel profilo.\n" +
                    "Configura l'accesso LDAP/AD prima di usare il selettore.",
                    "LDAP non configurato",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            // The picker is disposed when the block ends, so its selected values are read before
            // leaving it.
            using (var f = new AdObjectPickerForm(_pkg.Ldap, AdObjectType.User))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(f.SelectedSamAccountName))
                        txtAdUser.Text = f.SelectedSamAccountName;
                    else if (!string.IsNullOrWhiteSpace(f.SelectedDisplayName))
                        txtAdUser.Text = f.SelectedDisplayName;
                    else if (!string.IsNullOrWhiteSpace(f.SelectedDn))
                        txtAdUser.Text = f.SelectedDn;
                }
            }
        }

        /// <summary>
        /// Groups prefer the DN and fall back to the account name, matching the DN label on this
        /// panel.
        /// </summary>
        private void btnBrowseAdGroup_Click(object sender, EventArgs e)
        {
            if (_pkg.Ldap == null)
            {
                MessageBox.Show(
                    "Nessuna configurazione LDAP presente nel profilo.\n" +
                    "Configura l'accesso LDAP/AD prima di usare il selettore.",
                    "LDAP non configurato",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            using (var f = new AdObjectPickerForm(_pkg.Ldap, AdObjectType.Group))
            {
                f.StartPosition = FormStartPosition.CenterParent;
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(f.SelectedDn))
                        txtAdGroupDn.Text = f.SelectedDn;
                    else if (!string.IsNullOrWhiteSpace(f.SelectedSamAccountName))
                        txtAdGroupDn.Text = f.SelectedSamAccountName;
                }
            }
        }

        #endregion

        #region export

        /// <summary>
        /// Only the text box of the checked mode is read and trimmed; the fields for the other
        /// modes stay null.
        /// </summary>
        private ExportProfileOptions ReadExportOptionsFromUi()
        {
            var opts = new ExportProfileOptions();

            // Ruolo
            opts.Role = rbRoleAdmin.Checked ? Role.Admin : Role.User;

            // Identity mode
            if (rbLocal.Checked)
            {
                opts.IdentityMode = ExportIdentityMode.LocalUser;
                opts.LocalUser = txtLocalUser.Text.Trim();
            }
            else if (rbAdUser.Checked)
            {
                opts.IdentityMode = ExportIdentityMode.AdUser;
                opts.AdUser = txtAdUser.Text.Trim();
            }
            else if (rbAdGroup.Checked)
            {
                opts.IdentityMode = ExportIdentityMode.AdGroup;
                opts.AdGroupDn = txtAdGroupDn.Text.Trim();
            }

            return opts;
        }

        /// <summary>
        /// Plain exceptions are used so btnExport_Click shows the message and the form stays open;
        /// whitespace-only input was already trimmed to empty.
        /// </summary>
        private void ValidateOptions(ExportProfileOptions opts)
        {
            if (opts.IdentityMode == ExportIdentityMode.LocalUser &&
                string.IsNullOrWhiteSpace(opts.LocalUser))
                throw new Exception("Specificare l'utente locale autorizzato.");

            if (opts.IdentityMode == ExportIdentityMode.AdUser &&
                string.IsNullOrWhiteSpace(opts.AdUser))
                throw new Exception("Specificare l'utente AD autorizzato.");

            if (opts.IdentityMode == ExportIdentityMode.AdGroup &&
                string.IsNullOrWhiteSpace(opts.AdGroupDn))
                throw new Exception("Specificare il DN del gruppo AD autorizzato.");
        }

        /// <summary>
        /// Rebuilds the prefixes that InitDefaults parses, for example AdGroup with
        /// "CN=VPN,OU=Groups" gives Identity ActiveDirectory and owner "Group:CN=VPN,OU=Groups".
        /// </summary>
        private void ApplyExportProfileOptions(Profile profile, ExportProfileOptions opts)
        {
            // Ruolo
            profile.Role = opts.Role;

            // Identity / OwnerUserOrGroup
            switch (opts.IdentityMode)
            {
                case ExportIdentityMode.LocalUser:
                    profile.Identity = IdentityType.LocalUser;
                    profile.OwnerUserOrGroup = $"LocalUser:{opts.LocalUser}";
                    break;

                case ExportIdentityMode.AdUser:
                    profile.Identity = IdentityType.ActiveDirectory;
                    profile.OwnerUserOrGroup = $"User:{opts.AdUser}";
                    break;

                case ExportIdentityMode.AdGroup:
                    profile.Identity = IdentityType.ActiveDirectory;
                    profile.OwnerUserOrGroup = $"Group:{opts.AdGroupDn}";
                    break;
            }
        }

        /// <summary>
        /// Sets BindPassword to null on the same Ldap object the caller passed in, so the caller
        /// loses the password too, not just the file.
        /// </summary>
        private void SanitizePackageForExport(ExportPackage pkg)
        {
            if (pkg == null)
                return;

            // sicurezza: non esportiamo mai la password LDAP in chiaro
            if (pkg.Ldap != null)
                pkg.Ldap.BindPassword = null;
        }

        /// <summary>
        /// Steps run in this order and any throw jumps to the catch, which reports the error and
        /// leaves the form open.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            try
            {
                // 1) leggi opzioni UI
                var opts = ReadExportOptionsFromUi();

                // 2) valida
                ValidateOptions(opts);

                // 3) applica al profilo del package
                ApplyExportProfileOptions(_pkg.Profile, opts);

                // 4) sanitizza il package
                SanitizePackageForExport(_pkg);

                // 5) scegli dove salvare
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title = "Esporta configurazione";
                    dlg.Filter = "Pi-VPN Manager config (*.pvmcfg)|*.pvmcfg|All files (*.*)|*.*";
                    // The default name is the profile display name, "_config_", and today's date
                    // as two-digit day, two-digit month and four-digit year joined by underscores.
                    dlg.FileName = $"{_pkg.Profile.DisplayName}_config_{DateTime.Now:dd_MM_yyyy}.pvmcfg";

                    // Returning here does not undo the profile changes and password clearing
                    // already applied above.
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return;

                    // 6) chiedi la password per export protetto
                    using (var passForm = new PasswordPromptForm(
                        "Password export",
                        "Imposta una password per proteggere il file di configurazione.\n" +
                        "La stessa password dovrà essere inserita dall'utente in fase di import."))
                    {
                        if (passForm.ShowDialog(this) != DialogResult.OK)
                            return;

                        string pwd = passForm.Password;
                        // Empty or whitespace passwords are refused; no second entry is asked for
                        // to confirm it.
                        if (string.IsNullOrWhiteSpace(pwd))
                        {
                            MessageBox.Show(
                                "Password non valida.",
                                "Errore",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning
                            );
                            return;
                        }

                        // 7) serializza + cripta
                        string json = JsonConvert.SerializeObject(_pkg, Formatting.Indented);
                        // The serialized package, including the cleared password field, is
                        // encrypted with the chosen password, and the same password is needed on
                        // import.
                        string encrypted = PasswordCrypto.Encrypt(json, pwd);

                        // 8) scrivi su file
                        File.WriteAllText(dlg.FileName, encrypted);

                        MessageBox.Show(
                            "Configurazione esportata con successo.",
                            "Export",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );

                        // The form closes only after a successful write; every earlier return
                        // keeps it open.
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, not its type or stack.
                MessageBox.Show(
                    "Errore durante l'export:\n" + ex.Message,
                    "Errore",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        #endregion

        #region designer fields
        /// <summary>
        /// Container for designer components, released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the container only when called from Dispose rather than a finalizer, then lets
        /// the base form release its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private GroupBox grpRole;
        private RadioButton rbRoleAdmin;
        private RadioButton rbRoleUser;

        private GroupBox grpIdentity;
        private RadioButton rbLocal;
        private RadioButton rbAdUser;
        private RadioButton rbAdGroup;

        /// <summary>
        /// Each of the three identity panels is shown or hidden by UpdateIdentityPanelsVisibility
        /// according to the checked radio.
        /// </summary>
        private Panel pnlLocal;
        private Label lblLocalUser;
        private TextBox txtLocalUser;

        private Panel pnlAdUser;
        private Label lblAdUser;
        private TextBox txtAdUser;
        private Button btnBrowseAdUser;

        private Panel pnlAdGroup;
        private Label lblAdGroup;
        private TextBox txtAdGroupDn;
        private Button btnBrowseAdGroup;

        private Button btnExport;
        private Button btnCancel;

        /// <summary>
        /// Builds the controls at fixed positions; the panels are stacked vertically, so hiding one
        /// leaves its space empty. No event handlers are attached here.
        /// </summary>
        private void InitializeComponent()
        {
            this.grpRole = new GroupBox();
            this.rbRoleUser = new RadioButton();
            this.rbRoleAdmin = new RadioButton();

            this.grpIdentity = new GroupBox();
            this.rbAdGroup = new RadioButton();
            this.rbAdUser = new RadioButton();
            this.rbLocal = new RadioButton();

            this.pnlLocal = new Panel();
            this.lblLocalUser = new Label();
            this.txtLocalUser = new TextBox();

            this.pnlAdUser = new Panel();
            this.lblAdUser = new Label();
            this.txtAdUser = new TextBox();
            this.btnBrowseAdUser = new Button();

            this.pnlAdGroup = new Panel();
            this.lblAdGroup = new Label();
            this.txtAdGroupDn = new TextBox();
            this.btnBrowseAdGroup = new Button();

            this.btnExport = new Button();
            this.btnCancel = new Button();

            this.grpRole.SuspendLayout();
            this.grpIdentity.SuspendLayout();
            this.pnlLocal.SuspendLayout();
            this.pnlAdUser.SuspendLayout();
            this.pnlAdGroup.SuspendLayout();
            this.SuspendLayout();

            // ---------------- grpRole ----------------
            this.grpRole.Controls.Add(this.rbRoleUser);
            this.grpRole.Controls.Add(this.rbRoleAdmin);
            this.grpRole.Location = new System.Drawing.Point(12, 12);
            this.grpRole.Name = "grpRole";
            this.grpRole.Size = new System.Drawing.Size(460, 65);
            this.grpRole.TabIndex = 0;
            this.grpRole.TabStop = false;
            this.grpRole.Text = "Exported profile role";

            this.rbRoleAdmin.AutoSize = true;
            this.rbRoleAdmin.Location = new System.Drawing.Point(20, 28);
            this.rbRoleAdmin.Name = "rbRoleAdmin";
            this.rbRoleAdmin.Size = new System.Drawing.Size(63, 17);
            this.rbRoleAdmin.TabIndex = 0;
            this.rbRoleAdmin.TabStop = true;
            this.rbRoleAdmin.Text = "Admin";
            this.rbRoleAdmin.UseVisualStyleBackColor = true;

            this.rbRoleUser.AutoSize = true;
            this.rbRoleUser.Location = new System.Drawing.Point(120, 28);
            this.rbRoleUser.Name = "rbRoleUser";
            this.rbRoleUser.Size = new System.Drawing.Size(47, 17);
            this.rbRoleUser.TabIndex = 1;
            this.rbRoleUser.Text = "User";
            this.rbRoleUser.UseVisualStyleBackColor = true;

            // ---------------- grpIdentity ----------------
            this.grpIdentity.Controls.Add(this.rbAdGroup);
            this.grpIdentity.Controls.Add(this.rbAdUser);
            this.grpIdentity.Controls.Add(this.rbLocal);
            this.grpIdentity.Location = new System.Drawing.Point(12, 90);
            this.grpIdentity.Name = "grpIdentity";
            this.grpIdentity.Size = new System.Drawing.Size(460, 90);
            this.grpIdentity.TabIndex = 1;
            this.grpIdentity.TabStop = false;
            this.grpIdentity.Text = "Identity / access mode";

            this.rbLocal.AutoSize = true;
            this.rbLocal.Location = new System.Drawing.Point(20, 25);
            this.rbLocal.Name = "rbLocal";
            this.rbLocal.Size = new System.Drawing.Size(96, 17);
            this.rbLocal.TabIndex = 0;
            this.rbLocal.TabStop = true;
            this.rbLocal.Text = "Local user";
            this.rbLocal.UseVisualStyleBackColor = true;

            this.rbAdUser.AutoSize = true;
            this.rbAdUser.Location = new System.Drawing.Point(20, 48);
            this.rbAdUser.Name = "rbAdUser";
            this.rbAdUser.Size = new System.Drawing.Size(113, 17);
            this.rbAdUser.TabIndex = 1;
            this.rbAdUser.Text = "Active Directory user";
            this.rbAdUser.UseVisualStyleBackColor = true;

            this.rbAdGroup.AutoSize = true;
            this.rbAdGroup.Location = new System.Drawing.Point(200, 48);
            this.rbAdGroup.Name = "rbAdGroup";
            this.rbAdGroup.Size = new System.Drawing.Size(118, 17);
            this.rbAdGroup.TabIndex = 2;
            this.rbAdGroup.Text = "Active Directory group";
            this.rbAdGroup.UseVisualStyleBackColor = true;

            // ---------------- pnlLocal ----------------
            this.pnlLocal.BorderStyle = BorderStyle.FixedSingle;
            this.pnlLocal.Controls.Add(this.lblLocalUser);
            this.pnlLocal.Controls.Add(this.txtLocalUser);
            this.pnlLocal.Location = new System.Drawing.Point(12, 190);
            this.pnlLocal.Name = "pnlLocal";
            this.pnlLocal.Size = new System.Drawing.Size(460, 60);
            this.pnlLocal.TabIndex = 2;

            this.lblLocalUser.AutoSize = true;
            this.lblLocalUser.Location = new System.Drawing.Point(12, 10);
            this.lblLocalUser.Name = "lblLocalUser";
            this.lblLocalUser.Size = new System.Drawing.Size(140, 13);
            this.lblLocalUser.TabIndex = 0;
            this.lblLocalUser.Text = "Authorized local user:";

            this.txtLocalUser.Location = new System.Drawing.Point(15, 28);
            this.txtLocalUser.Name = "txtLocalUser";
            this.txtLocalUser.Size = new System.Drawing.Size(420, 20);
            this.txtLocalUser.TabIndex = 1;

            // ---------------- pnlAdUser ----------------
            this.pnlAdUser.BorderStyle = BorderStyle.FixedSingle;
            this.pnlAdUser.Controls.Add(this.lblAdUser);
            this.pnlAdUser.Controls.Add(this.txtAdUser);
            this.pnlAdUser.Controls.Add(this.btnBrowseAdUser);
            this.pnlAdUser.Location = new System.Drawing.Point(12, 260);
            this.pnlAdUser.Name = "pnlAdUser";
            this.pnlAdUser.Size = new System.Drawing.Size(460, 70);
            this.pnlAdUser.TabIndex = 3;

            this.lblAdUser.AutoSize = true;
            this.lblAdUser.Location = new System.Drawing.Point(12, 10);
            this.lblAdUser.Name = "lblAdUser";
            this.lblAdUser.Size = new System.Drawing.Size(129, 13);
            this.lblAdUser.TabIndex = 0;
            this.lblAdUser.Text = "Authorized AD user:";

            this.txtAdUser.Location = new System.Drawing.Point(15, 28);
            this.txtAdUser.Name = "txtAdUser";
            this.txtAdUser.Size = new System.Drawing.Size(360, 20);
            this.txtAdUser.TabIndex = 1;

            this.btnBrowseAdUser.Location = new System.Drawing.Point(380, 26);
            this.btnBrowseAdUser.Name = "btnBrowseAdUser";
            this.btnBrowseAdUser.Size = new System.Drawing.Size(55, 23);
            this.btnBrowseAdUser.TabIndex = 2;
            this.btnBrowseAdUser.Text = "...";
            this.btnBrowseAdUser.UseVisualStyleBackColor = true;

            // ---------------- pnlAdGroup ----------------
            this.pnlAdGroup.BorderStyle = BorderStyle.FixedSingle;
            this.pnlAdGroup.Controls.Add(this.lblAdGroup);
            this.pnlAdGroup.Controls.Add(this.txtAdGroupDn);
            this.pnlAdGroup.Controls.Add(this.btnBrowseAdGroup);
            this.pnlAdGroup.Location = new System.Drawing.Point(12, 340);
            this.pnlAdGroup.Name = "pnlAdGroup";
            this.pnlAdGroup.Size = new System.Drawing.Size(460, 80);
            this.pnlAdGroup.TabIndex = 4;

            this.lblAdGroup.AutoSize = true;
            this.lblAdGroup.Location = new System.Drawing.Point(12, 10);
            this.lblAdGroup.Name = "lblAdGroup";
            this.lblAdGroup.Size = new System.Drawing.Size(154, 13);
            this.lblAdGroup.TabIndex = 0;
            this.lblAdGroup.Text = "Authorized AD group (DN):";

            this.txtAdGroupDn.Location = new System.Drawing.Point(15, 30);
            this.txtAdGroupDn.Name = "txtAdGroupDn";
            this.txtAdGroupDn.Size = new System.Drawing.Size(360, 20);
            this.txtAdGroupDn.TabIndex = 1;

            this.btnBrowseAdGroup.Location = new System.Drawing.Point(380, 28);
            this.btnBrowseAdGroup.Name = "btnBrowseAdGroup";
            this.btnBrowseAdGroup.Size = new System.Drawing.Size(55, 23);
            this.btnBrowseAdGroup.TabIndex = 2;
            this.btnBrowseAdGroup.Text = "...";
            this.btnBrowseAdGroup.UseVisualStyleBackColor = true;

            // ---------------- bottom buttons ----------------
            this.btnExport.Location = new System.Drawing.Point(292, 435);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new System.Drawing.Size(90, 30);
            this.btnExport.TabIndex = 5;
            this.btnExport.Text = "Export";
            this.btnExport.UseVisualStyleBackColor = true;

            this.btnCancel.Location = new System.Drawing.Point(388, 435);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 30);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;

            // ---------------- form ----------------
            this.ClientSize = new System.Drawing.Size(484, 481);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.pnlAdGroup);
            this.Controls.Add(this.pnlAdUser);
            this.Controls.Add(this.pnlLocal);
            this.Controls.Add(this.grpIdentity);
            this.Controls.Add(this.grpRole);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "ExportConfigWizardForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Export Configuration Parameters";

            this.grpRole.ResumeLayout(false);
            this.grpRole.PerformLayout();
            this.grpIdentity.ResumeLayout(false);
            this.grpIdentity.PerformLayout();
            this.pnlLocal.ResumeLayout(false);
            this.pnlLocal.PerformLayout();
            this.pnlAdUser.ResumeLayout(false);
            this.pnlAdUser.PerformLayout();
            this.pnlAdGroup.ResumeLayout(false);
            this.pnlAdGroup.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }

    /// <summary>
    /// Snapshot of the wizard choices passed from ReadExportOptionsFromUi through ValidateOptions
    /// to ApplyExportProfileOptions.
    /// </summary>
    public class ExportProfileOptions
    {
        public Role Role { get; set; }
        public ExportIdentityMode IdentityMode { get; set; }
        /// <summary>
        /// Filled only when IdentityMode is LocalUser, as are AdUser and AdGroupDn for their own
        /// modes.
        /// </summary>
        public string LocalUser { get; set; }
        public string AdUser { get; set; }
        public string AdGroupDn { get; set; }
    }
}
