/*
 * Exercises the features that need no server through the real forms and services: the splash boot
 * task, local-admin registration and login, saving settings, the export-then-import round trip and
 * the About box. Registration writes a profile and its credentials under Paths.CurrentProfileRoot,
 * and the tests read them back through ProfileManager, ConfigManager, Dpapi and JsonUtil. The
 * constructor empties the profile store before each test. The export test empties it again partway
 * through, so the import lands on an empty store.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using PIVPN.WindowsManager.Forms;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Services;
using PIVPN.WindowsManager.Utils;
using Xunit;

namespace PIVPN.WindowsManager.Tests
{
    /// <summary>
    /// The jobs that run without a server: boot, local registration and login, settings,
    /// export and import, about.
    /// </summary>
    public class LocalJobsTests
    {
        public LocalJobsTests()
        {
            TestEnv.Reset();
        }

        /// <summary>
        /// confirm defaults to password, so only a caller that passes a different confirm reaches
        /// the mismatch path; returns the id of the single profile that exists afterwards.
        /// </summary>
        private static string RegisterLocalAdmin(string user, string password, string confirm = null)
        {
            using (var reg = new RegistrationForm())
            {
                TestEnv.Field<TextBox>(reg, "txtUser").Text = user;
                TestEnv.Field<TextBox>(reg, "txtPass").Text = password;
                TestEnv.Field<TextBox>(reg, "txtPass2").Text = confirm ?? password;
                TestEnv.Call(reg, "SaveAdminProfile");
            }
            Assert.True(new ProfileManager().TryGetAnyProfile(out var id));
            return id;
        }

        [Fact]
        public void Boot_ShowsStepsAndReportsTheWorkOrItsError()
        {
            var splash = new SplashForm();
            splash.InitializeUI(null, "Pi-VPN Manager", "1.0", new[] { "Checking user profile…" });
            // The work runs on a thread-pool thread, so the progress-bar update is marshalled to
            // the form with Invoke, while text goes through the IProgress that RunAsync hands in.
            var result = splash.RunAsync((progress, ct) => Task.Run(() =>
            {
                progress.Report("Loading configuration…");
                splash.Invoke((Action)(() => splash.SetProgress(150)));
                // Reset left no profile, so ProfileExists must come back false.
                return new BootResult { Success = true, ProfileExists = new ProfileManager().TryGetAnyProfile(out var _) };
            })).GetAwaiter().GetResult();
            Assert.True(result.Success);
            Assert.False(result.ProfileExists);

            // An exception thrown by the work does not escape; RunAsync returns a failed
            // BootResult that carries the exception's message.
            var failed = new SplashForm().RunAsync((p, ct) => Task.Run(new Func<BootResult>(() => throw new IOException("disk gone"))))
                .GetAwaiter().GetResult();
            Assert.False(failed.Success);
            Assert.Equal("disk gone", failed.ErrorMessage);
        }

        [Fact]
        public void RegisterLocalAdmin_WritesProfileAndProtectedCredentials()
        {
            var id = RegisterLocalAdmin("alice", "s3cret");

            var profile = new ProfileManager().LoadProfile(id);
            Assert.Equal(IdentityType.LocalUser, profile.Identity);
            Assert.Equal(Role.Admin, profile.Role);
            Assert.Equal("alice", profile.OwnerUserOrGroup);
            // local.creds holds "user:password" protected with DPAPI, so the file never shows the
            // password, yet Unprotect restores "alice:s3cret".
            var creds = File.ReadAllText(Path.Combine(Paths.CurrentProfileRoot(id), "local.creds"));
            Assert.DoesNotContain("s3cret", creds);
            Assert.Equal("alice:s3cret", Dpapi.Unprotect(creds));

            TestEnv.Reset();
            // After a fresh reset, mismatched passwords throw before anything is written, so no
            // profile exists afterwards.
            var ex = Assert.Throws<Exception>(() => RegisterLocalAdmin("bob", "one", "two"));
            Assert.Equal("Passwords do not match.", ex.Message);
            Assert.False(new ProfileManager().TryGetAnyProfile(out var _));
        }

        [Fact]
        public void LocalLogin_AcceptsOnlyTheOwnersCredentials()
        {
            var id = RegisterLocalAdmin("alice", "s3cret");
            using (var login = new LoginForm(id))
            {
                login.Authenticate("alice", "s3cret");
                // A wrong password and a wrong user name are both refused.
                Assert.Throws<Exception>(() => login.Authenticate("alice", "wrong"));
                Assert.Throws<Exception>(() => login.Authenticate("mallory", "s3cret"));
            }
        }

        [Fact]
        public void EditSettings_SavesSshServerAndSmtpAndReloadsThem()
        {
            var id = RegisterLocalAdmin("alice", "s3cret");
            using (var main = new MainForm(id))
            {
                // The property grids edit the settings objects in place, so setting their
                // properties and calling SaveSettings stands in for a user's edits.
                var ssh = (SshSettings)TestEnv.Field<PropertyGrid>(main, "pgSsh").SelectedObject;
                var server = (ServerSettings)TestEnv.Field<PropertyGrid>(main, "pgServer").SelectedObject;
                var smtp = (SmtpSettings)TestEnv.Field<PropertyGrid>(main, "pgSmtp").SelectedObject;
                ssh.Host = "127.0.0.1";
                server.CertsPath = "/home/pi/ovpns";
                smtp.Port = 2525;
                TestEnv.Call(main, "SaveSettings");
            }

            // Load returns the SSH settings as Item1 and the server settings as Item2; the SMTP
            // port is checked through a new MainForm instead.
            var loaded = new ConfigManager().Load();
            Assert.Equal("127.0.0.1", loaded.Item1.Host);
            Assert.Equal("/home/pi/ovpns", loaded.Item2.CertsPath);
            // settings.json.enc is encrypted, so the host text must not appear in it.
            Assert.DoesNotContain("127.0.0.1", File.ReadAllText(Path.Combine(TestEnv.AppRoot, "settings.json.enc")));
            using (var again = new MainForm(id))
                Assert.Equal(2525, ((SmtpSettings)TestEnv.Field<PropertyGrid>(again, "pgSmtp").SelectedObject).Port);
        }

        [Fact]
        public void ExportThenImport_RestoresALocalUserProfileThatAsksForItsPassword()
        {
            var id = RegisterLocalAdmin("admin", "adminpw");
            new ConfigManager().Save(new SshSettings { Host = "pivpn.lan", Password = "sshpw" }, new ServerSettings { CertsPath = "/c" });
            JsonUtil.SaveToFile(Path.Combine(Paths.CurrentProfileRoot(id), "smtp.json"), new SmtpSettings { Host = "mail.lan", Password = "mailpw" });

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pvmcfg");
            ExportPackage pkg;
            using (var main = new MainForm(id))
                pkg = main.BuildExportPackage();
            // Building the package already leaves the SMTP password out of its JSON.
            Assert.DoesNotContain("mailpw", pkg.SmtpJson);
            using (var wizard = new ExportConfigWizardForm(pkg))
            {
                // The wizard's steps run in order: read options, validate, apply them to the
                // profile (a User role owned by local user carol), then sanitize.
                TestEnv.Field<RadioButton>(wizard, "rbRoleUser").Checked = true;
                TestEnv.Field<TextBox>(wizard, "txtLocalUser").Text = "carol";
                var opts = TestEnv.Call(wizard, "ReadExportOptionsFromUi");
                TestEnv.Call(wizard, "ValidateOptions", opts);
                TestEnv.Call(wizard, "ApplyExportProfileOptions", pkg.Profile, opts);
                TestEnv.Call(wizard, "SanitizePackageForExport", pkg);
            }
            // The whole package is encrypted with the package password and written to a uniquely
            // named temporary file.
            File.WriteAllText(file, PasswordCrypto.Encrypt(JsonConvert.SerializeObject(pkg), "pkgpw"));

            TestEnv.Reset();
            // A wrong package password fails decryption with CryptographicException.
            Assert.Throws<CryptographicException>(() => ConfigImportService.ImportFromEncryptedFile(file, "wrong"));
            using (var reg = new RegistrationForm())
            {
                TestEnv.Field<RadioButton>(reg, "rbUser").Checked = true;
                TestEnv.Field<TextBox>(reg, "txtImportFile").Text = file;
                TestEnv.Field<TextBox>(reg, "txtImportPwd").Text = "pkgpw";

                // Cancelling the password leaves no profile behind, so the import can be retried.
                TestEnv.WhenShown<LocalUserPasswordForm>(f => f.CancelButton.PerformClick());
                // Cancelling the password dialog makes the import throw.
                Assert.Throws<Exception>(() => TestEnv.Call(reg, "SaveUserProfileFromImport"));
                Assert.False(new ProfileManager().TryGetAnyProfile(out var _));

                TestEnv.WhenShown<LocalUserPasswordForm>(f =>
                {
                    f.Controls.OfType<TextBox>().Single().Text = "carolpw";
                    f.AcceptButton.PerformClick();
                });
                TestEnv.Call(reg, "SaveUserProfileFromImport");
            }

            // The earlier id is reused because the import restores the exported profile under its
            // original ProfileId.
            var profile = new ProfileManager().LoadProfile(id);
            Assert.Equal(IdentityType.LocalUser, profile.Identity);
            Assert.Equal(Role.User, profile.Role);
            Assert.Equal("pivpn.lan", new ConfigManager().Load().Item1.Host);
            // The SMTP host survives the round trip even though its password was stripped.
            Assert.Equal("mail.lan", JsonUtil.LoadFromFile<SmtpSettings>(Path.Combine(Paths.CurrentProfileRoot(id), "smtp.json")).Host);
            using (var login = new LoginForm(id))
                login.Authenticate("carol", "carolpw");
        }

        [Fact]
        public void About_ShowsTheBuildVersion()
        {
            using (var about = new AboutForm())
                Assert.Equal("Version: 1.0.0", TestEnv.Field<Label>(about, "lblVersion").Text);
        }
    }
}
