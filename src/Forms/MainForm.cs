/*
 * Runs the manager window for one profile. Settings loaded in the constructor are edited in place
 * through the property grids and written back by Save settings. The other toolbar buttons start
 * SSH and mail work through Run, which shows the wait cursor and turns any exception into a log
 * line and a message box. Certificates come from pivpn-certs output parsed as JSON. Download and
 * mail act on the selected grid row, and export packs the current settings without the SMTP
 * password.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Services;
using PIVPN.WindowsManager.Utils;

namespace PIVPN.WindowsManager.Forms
{
    /// <summary>
    /// Manager window: settings, SSH test, certificate list, download, mail, script deploy,
    /// configuration export and about.
    /// </summary>
    public class MainForm : BaseForm
    {
        private readonly string _profileId;
        private readonly ProfileManager _pm = new ProfileManager();
        private readonly ConfigManager _cfg = new ConfigManager();
        /// <summary>
        /// The property grids edit these very objects, so SaveSettings writes whatever was changed
        /// there.
        /// </summary>
        private readonly SshSettings _ssh;
        private readonly ServerSettings _server;
        private readonly SmtpSettings _smtp;
        private readonly IProgress<string> _log;

        private Label lblHeader;
        private FlowLayoutPanel toolbar;
        private TabControl tabs;
        private PropertyGrid pgSsh;
        private PropertyGrid pgServer;
        private PropertyGrid pgSmtp;
        private DataGridView gridCerts;
        private TextBox txtRecipient;
        private TextBox txtLog;

        public MainForm(string profileId)
        {
            _profileId = profileId;
            var settings = _cfg.Load();
            _ssh = settings.Item1;
            _server = settings.Item2;
            // A null result from the file gives default SMTP settings.
            _smtp = JsonUtil.LoadFromFile<SmtpSettings>(SmtpPath) ?? new SmtpSettings();

            InitializeComponent();
            // Built in the constructor on the UI thread, so reports made from worker threads are
            // posted back to it before they touch txtLog.
            _log = new Progress<string>(line => txtLog.AppendText(line + Environment.NewLine));

            var profile = _pm.LoadProfile(profileId);
            if (profile != null)
                lblHeader.Text = profile.DisplayName + "  |  Role: " + profile.Role + "  |  Identity: " + profile.Identity;
            pgSsh.SelectedObject = _ssh;
            pgServer.SelectedObject = _server;
            pgSmtp.SelectedObject = _smtp;
        }

        private string SmtpPath => Path.Combine(_pm.GetProfilePath(_profileId), "smtp.json");

        /// <summary>
        /// Throws when no row is selected, and callers run inside Run, which turns that into a
        /// message box.
        /// </summary>
        private string SelectedCertificate =>
            (gridCerts.CurrentRow?.DataBoundItem as VpnCertificate)?.name ?? throw new Exception("Select a certificate first.");

        private void SaveSettings()
        {
            _cfg.Save(_ssh, _server);
            JsonUtil.SaveToFile(SmtpPath, _smtp);
        }

        /// <summary>
        /// Runs an SSH or mail action and shows its error in a MessageBox.
        /// </summary>
        private async void Run(Func<Task> action)
        {
            // Run is async void, so the button handlers return at once. Every exception is caught
            // here, so none reaches the message loop.
            UseWaitCursor = true;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                _log.Report("Error: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        internal async Task<List<VpnCertificate>> LoadCertificatesAsync()
        {
            var output = new LineCollector(_log);
            await SshService.RunCommandStreamAsync(_ssh, "pivpn-certs", output, CancellationToken.None);
            // Streamed lines are joined with newlines and read as one JSON array. Empty output
            // deserializes to null and so gives an empty list.
            return JsonConvert.DeserializeObject<List<VpnCertificate>>(string.Join("\n", output.Lines)) ?? new List<VpnCertificate>();
        }

        private async Task RefreshCertificates()
        {
            _log.Report("Running: pivpn-certs");
            gridCerts.DataSource = await LoadCertificatesAsync();
        }

        private async Task DownloadSelected()
        {
            var name = SelectedCertificate;
            using (var dlg = new SaveFileDialog { FileName = name + ".ovpn", Filter = "OpenVPN profile (*.ovpn)|*.ovpn|All files (*.*)|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                var path = dlg.FileName;
                // The download is synchronous, so it runs on a worker thread, and the log line
                // after it runs back on the UI thread.
                await Task.Run(() => SshFileHelper.DownloadCertificate(_ssh, _server.CertsPath, name, path));
                _log.Report("Downloaded " + name + " to " + path);
            }
        }

        internal Task MailCertificateAsync(string name, string recipient)
        {
            // Download and sending both run on a worker thread, through a file named after the
            // certificate in the temp folder.
            return Task.Run(() =>
            {
                var temp = Path.Combine(Path.GetTempPath(), name + ".ovpn");
                SshFileHelper.DownloadCertificate(_ssh, _server.CertsPath, name, temp);
                new SmtpService().SendCertificate(_smtp, recipient, "Pi-VPN certificate " + name,
                    "Attached is your VPN configuration " + name + ".ovpn.", temp);
            });
        }

        private async Task SendSelected()
        {
            var name = SelectedCertificate;
            var recipient = txtRecipient.Text.Trim();
            if (recipient.Length == 0)
                throw new Exception("Enter the recipient's e-mail address.");
            await MailCertificateAsync(name, recipient);
            _log.Report("Mailed " + name + " to " + recipient);
        }

        private async Task DeployScript()
        {
            using (var dlg = new OpenFileDialog { Title = "Select the script to deploy" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                // Trailing slashes are removed before the file name is added, so install path
                // /opt/pivpn/ and local C:\x\fix.sh give /opt/pivpn/fix.sh.
                var remote = _server.PiVpnInstallPath.TrimEnd('/') + "/" + Path.GetFileName(dlg.FileName);
                await SshService.UploadFileAsync(_ssh, dlg.FileName, remote, CancellationToken.None);
                _log.Report("Deployed " + dlg.FileName + " to " + remote);
            }
        }

        internal ExportPackage BuildExportPackage()
        {
            // The password is removed from a JSON copy only, so _smtp keeps it. The removal goes
            // by name and matches only while the property serializes as Password.
            var smtp = JObject.FromObject(_smtp);
            smtp.Remove(nameof(SmtpSettings.Password));
            // Ldap is filled only when ldap.json exists in the profile folder and is null
            // otherwise.
            return new ExportPackage
            {
                Version = 1,
                Profile = _pm.LoadProfile(_profileId),
                Ldap = File.Exists(Path.Combine(_pm.GetProfilePath(_profileId), "ldap.json")) ? _pm.LoadLdap(_profileId) : null,
                Ssh = _ssh,
                Server = _server,
                SmtpJson = smtp.ToString(Formatting.None)
            };
        }

        private void Export()
        {
            try
            {
                using (var wizard = new ExportConfigWizardForm(BuildExportPackage()))
                    wizard.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Docking is laid out from the last added control back, so the header sits above the
        /// toolbar, the log takes the bottom and tabs, added first, fill the rest. txtRecipient is
        /// created before the buttons because the toolbar lists items left to right in the order
        /// added, with the box between Download and Send.
        /// </summary>
        private void InitializeComponent()
        {
            lblHeader = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Padding = new Padding(8, 6, 0, 0) };
            toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
            txtRecipient = new TextBox { Width = 180, Margin = new Padding(3, 5, 3, 3) };
            AddButton("Save settings", () =>
            {
                try { SaveSettings(); _log.Report("Settings saved."); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            });
            AddButton("Test SSH", () => Run(() => SshService.TestWithLogsAsync(_ssh, _log, CancellationToken.None)));
            AddButton("Refresh", () => Run(RefreshCertificates));
            AddButton("Download", () => Run(DownloadSelected));
            toolbar.Controls.Add(new Label { Text = "Mail to:", AutoSize = true, Margin = new Padding(8, 9, 0, 0) });
            toolbar.Controls.Add(txtRecipient);
            AddButton("Send", () => Run(SendSelected));
            AddButton("Deploy script", () => Run(DeployScript));
            AddButton("Export", Export);
            AddButton("About", () => { using (var about = new AboutForm()) about.ShowDialog(this); });

            pgSsh = new PropertyGrid { Dock = DockStyle.Fill };
            pgServer = new PropertyGrid { Dock = DockStyle.Fill };
            pgSmtp = new PropertyGrid { Dock = DockStyle.Fill };
            gridCerts = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                ReadOnly = true,
                AllowUserToAddRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
            gridCerts.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", DataPropertyName = "name" });
            gridCerts.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = "status" });
            gridCerts.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Expiration", DataPropertyName = "expiration" });

            tabs = new TabControl { Dock = DockStyle.Fill };
            AddTab("Certificates", gridCerts);
            AddTab("SSH", pgSsh);
            AddTab("Server", pgServer);
            AddTab("SMTP", pgSmtp);

            txtLog = new TextBox { Dock = DockStyle.Bottom, Height = 160, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };

            Text = "Pi-VPN Manager";
            ClientSize = new Size(980, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(tabs);
            Controls.Add(txtLog);
            Controls.Add(toolbar);
            Controls.Add(lblHeader);
        }

        private void AddButton(string text, Action onClick)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => onClick();
            toolbar.Controls.Add(b);
        }

        private void AddTab(string text, Control content)
        {
            var page = new TabPage(text);
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Keeps every streamed line for parsing while passing it on to the log.
        /// </summary>
        private sealed class LineCollector : IProgress<string>
        {
            private readonly IProgress<string> _log;
            public readonly List<string> Lines = new List<string>();

            public LineCollector(IProgress<string> log) { _log = log; }

            public void Report(string line)
            {
                // The lock lets Report come from any thread, and Lines is read only after the
                // streaming call has been awaited.
                lock (Lines) Lines.Add(line);
                _log.Report(line);
            }
        }
    }
}
