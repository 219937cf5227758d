/*
 * Runs the SSH, certificate, upload and mail features against an SSH server and an SMTP receiver
 * expected on the local machine. Results are checked through files those servers share with the
 * test host, such as the certificate folder and the mail drop folder. Ssh builds connection
 * settings for password or key login with a known-hosts file. OpenMain saves a profile with those
 * settings plus SMTP settings and then opens MainForm on it. Lines collects progress reports for
 * the tests that inspect logged output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PIVPN.WindowsManager.Forms;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Services;
using PIVPN.WindowsManager.Utils;
using Xunit;

namespace PIVPN.WindowsManager.Tests
{
    /// <summary>
    /// The SSH, certificate, deploy and mail jobs against the PiVPN stand-in
    /// (stubs/pivpn/start.sh, sshd on 127.0.0.1:2222) and aiosmtpd on 127.0.0.1:2525.
    /// </summary>
    public class ServerJobsTests
    {
        private const string StubDir = "/tmp/pivpn-ssh";
        private const string MailDir = "/tmp/pivpn-mail";
        private const string Ovpns = "/home/pi/ovpns";

        public ServerJobsTests()
        {
            TestEnv.Reset();
        }

        /// <summary>
        /// Returns a new object on every call, so a test can change one copy without touching
        /// others; key only switches login to the private key, and the password is filled in either
        /// way.
        /// </summary>
        private static SshSettings Ssh(bool key = false) => new SshSettings
        {
            Host = "127.0.0.1",
            Port = 2222,
            Username = "pi",
            UsePrivateKey = key,
            PrivateKeyPath = Path.Combine(StubDir, "client_rsa"),
            Password = "Raspb3rry!2026",
            KnownHostsPath = Path.Combine(StubDir, "known_hosts")
        };

        /// <summary>A profile whose saved settings point at the stand-ins, opened in MainForm.</summary>
        private static MainForm OpenMain()
        {
            // The profile sets no Identity or Role, leaving both at their model defaults.
            var profile = new Profile { ProfileId = Guid.NewGuid().ToString("N"), DisplayName = "admin", OwnerUserOrGroup = "admin" };
            new ProfileManager().SaveProfile(profile);
            new ConfigManager().Save(Ssh(key: true), new ServerSettings { CertsPath = Ovpns });
            JsonUtil.SaveToFile(Path.Combine(Paths.CurrentProfileRoot(profile.ProfileId), "smtp.json"),
                new SmtpSettings { Host = "127.0.0.1", Port = 2525, UseSsl = false, FromAddress = "pivpn@example.local" });
            return new MainForm(profile.ProfileId);
        }

        private sealed class Lines : IProgress<string>
        {
            public readonly List<string> All = new List<string>();
            /// <summary>
            /// Reports can arrive from background threads, so additions to the list are locked.
            /// </summary>
            public void Report(string value) { lock (All) All.Add(value); }
        }

        [Fact]
        public void TestSsh_LogsTheRemoteUserAndCompletes()
        {
            var log = new Lines();
            SshService.TestWithLogsAsync(Ssh(), log, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Contains("Remote user: pi", log.All);
            // The last report must be the success line.
            Assert.Equal("✔ Test completed without errors.", log.All.Last());
        }

        [Fact]
        public void SshLogins_KeyAndPasswordPass_UnknownHostKeyIsRefused()
        {
            var svc = new SshService();
            // TestAsync returns a success flag and a message; a key login's message starts with
            // "OK: Linux".
            Assert.StartsWith("OK: Linux", svc.TestAsync(Ssh(key: true)).Result.Item2);
            Assert.True(svc.TestAsync(Ssh()).Result.Item1);

            var wrongPassword = Ssh();
            wrongPassword.Password = "nope";
            Assert.False(svc.TestAsync(wrongPassword).Result.Item1);

            var otherHosts = Path.GetTempFileName();
            // This known_hosts entry lists a different key for the server's host and port, so
            // strict checking must refuse the connection, and turning StrictHostKeyChecking off
            // lets the same settings connect.
            File.WriteAllText(otherHosts, "[127.0.0.1]:2222 ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\n");
            var strict = Ssh();
            strict.KnownHostsPath = otherHosts;
            var refused = svc.TestAsync(strict).Result;
            Assert.False(refused.Item1);
            Assert.Contains("SSH error", refused.Item2);
            strict.StrictHostKeyChecking = false;
            Assert.True(svc.TestAsync(strict).Result.Item1);
        }

        [Fact]
        public void RunCommandStream_ReportsEachLineOfBothStreams()
        {
            var log = new Lines();
            // Each output line is reported separately, the empty line is dropped, and the stderr
            // line comes after the stdout lines.
            SshService.RunCommandStreamAsync(Ssh(), "printf 'one\\ntwo\\n\\nthree\\n'; echo oops >&2", log, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(new[] { "one", "two", "three", "oops" }, log.All);

            // A cancel ends a command that prints nothing, without waiting for it to finish.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
                Assert.ThrowsAny<OperationCanceledException>(() =>
                    SshService.RunCommandStreamAsync(Ssh(), "sleep 30", log, cts.Token).GetAwaiter().GetResult());
            // The token cancels after one second, so finishing well under the 30-second sleep
            // shows the cancel ended the command.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
        }

        [Fact]
        public void ListCertificates_ParsesPivpnCertsIntoRows()
        {
            using (var main = OpenMain())
            {
                // Task.Run keeps the async work off the test thread while the test blocks on its
                // result.
                var certs = Task.Run(() => main.LoadCertificatesAsync()).GetAwaiter().GetResult();
                Assert.Equal(new[] { "alice", "bob", "carol" }, certs.Select(c => c.name));
                Assert.Equal("Revoked", certs.Single(c => c.name == "carol").status);
                Assert.Equal("Valid", certs.Single(c => c.name == "alice").status);
                // Expiration is formatted yyyy-MM-dd, and alice's certificate is expected to
                // expire 365 days after the current UTC date.
                Assert.Equal(DateTime.UtcNow.AddDays(365).ToString("yyyy-MM-dd"), certs.Single(c => c.name == "alice").expiration);
            }
        }

        [Fact]
        public void DownloadCertificate_CopiesTheOvpnOrSaysItIsMissing()
        {
            var local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "bob.ovpn");
            // The local folder does not exist yet, and the remote folder is given with a trailing
            // slash here and without one below.
            SshFileHelper.DownloadCertificate(Ssh(key: true), Ovpns + "/", "bob", local);
            Assert.Equal(File.ReadAllText(Ovpns + "/bob.ovpn"), File.ReadAllText(local));

            var ex = Assert.Throws<FileNotFoundException>(() => SshFileHelper.DownloadCertificate(Ssh(), Ovpns, "nobody", local));
            // The missing-file message names the full remote path built from folder and name.
            Assert.Contains(Ovpns + "/nobody.ovpn", ex.Message);
        }

        [Fact]
        public void MailCertificate_ArrivesWithTheOvpnAttached()
        {
            // A unique recipient lets the test find its own message among the files in the drop
            // folder.
            var recipient = "user" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.local";
            using (var main = OpenMain())
                main.MailCertificateAsync("alice", recipient).GetAwaiter().GetResult();

            var mail = Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).Single(m => m.Contains(recipient));
            Assert.Contains("Subject: Pi-VPN certificate alice", mail);
            Assert.Contains("filename=alice.ovpn", mail);
        }

        [Fact]
        public void DeployScript_UploadsIntoAFolderThatDoesNotExistYet()
        {
            var script = Path.GetTempFileName();
            File.WriteAllText(script, "#!/bin/sh\necho deployed\n");
            // A fresh folder name ensures the upload has to create the missing directories.
            var remote = "/home/pi/deploy-" + Guid.NewGuid().ToString("N") + "/scripts/update.sh";
            SshService.UploadFileAsync(Ssh(key: true), script, remote, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal("#!/bin/sh\necho deployed\n", File.ReadAllText(remote));

            // A missing local file raises FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() =>
                SshService.UploadFileAsync(Ssh(), script + ".missing", remote, CancellationToken.None).GetAwaiter().GetResult());
        }
    }
}
