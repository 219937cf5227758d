/*
 * Downloads a client's .ovpn file from the VPN server over SFTP to a local path.
 * DownloadCertificate checks its arguments, builds the remote path, gets a client from
 * CreateSftpClient authenticated by key or password, confirms the file exists and streams it into
 * a newly created or truncated local file. Host keys are accepted outright when strict checking is
 * off; otherwise IsKnownHost must find the server's key in the known_hosts file, with HostMatches
 * handling plain and hashed host entries.
 */
namespace PIVPN.WindowsManager.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Renci.SshNet;
    using Renci.SshNet.Common;
    using PIVPN.WindowsManager.Models;

    /// <summary>
    /// Static SSH/SFTP helper to download certificates via SFTP.
    /// </summary>
    public static class SshFileHelper
    {
        /// <summary>
        /// Helper (static) that downloads the certificate "clientName.ovpn" from "remoteFolder/".
        /// Does not depend on instance fields/methods of SshService, and uses only
        /// the APIs actually exposed by Renci.SshNet (SftpClient).
        /// </summary>
        public static void DownloadCertificate(SshSettings settings, string remoteFolder, string clientName, string localPath)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (string.IsNullOrWhiteSpace(remoteFolder)) throw new ArgumentNullException(nameof(remoteFolder));
            if (string.IsNullOrWhiteSpace(clientName)) throw new ArgumentNullException(nameof(clientName));
            if (string.IsNullOrWhiteSpace(localPath)) throw new ArgumentNullException(nameof(localPath));

            // Trailing slashes or backslashes are trimmed before one "/" is added: folder
            // "/home/pi/configs/" and client "alice" give "/home/pi/configs/alice.ovpn".
            var clientFile = remoteFolder.TrimEnd('/', '\\') + "/" + clientName + ".ovpn";

            using (var sftp = CreateSftpClient(settings))
            {
                sftp.Connect();
                if (!sftp.IsConnected)
                    throw new Exception("SFTP connection failed.");

                // Check existence "Exists(path)" — without SFTP flags
                if (!sftp.Exists(clientFile))
                {
                    // The existence check comes before any local file is opened, so a missing
                    // remote file leaves nothing behind locally.
                    sftp.Disconnect();
                    throw new FileNotFoundException("Remote file not found: " + clientFile);
                }

                // Missing parent folders of localPath are created; a bare file name has no
                // directory part and is written to the current directory.
                var dir = System.IO.Path.GetDirectoryName(localPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    System.IO.Directory.CreateDirectory(dir);

                // FileMode.Create truncates an existing file, and FileShare.None keeps other
                // openers out while the download runs.
                using (var fs = System.IO.File.Open(localPath, System.IO.FileMode.Create,
                                                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    // No progress handler — signature: (string, Stream, Action<ulong>)
                    sftp.DownloadFile(clientFile, fs, null);
                }

                sftp.Disconnect();
            }
        }


        // --- Internal private helper: build SftpClient with password or private key ---
        private static SftpClient CreateSftpClient(SshSettings settings)
        {
            // Key authentication needs both UsePrivateKey and a non-blank key path; otherwise the
            // password constructor is used, even with UsePrivateKey set.
            if (settings.UsePrivateKey && !string.IsNullOrWhiteSpace(settings.PrivateKeyPath))
            {
                PrivateKeyFile keyFile;

                // An empty passphrase selects the constructor for an unencrypted key.
                if (string.IsNullOrEmpty(settings.Passphrase))
                {
                    keyFile = new PrivateKeyFile(settings.PrivateKeyPath);
                }
                else
                {
                    keyFile = new PrivateKeyFile(settings.PrivateKeyPath, settings.Passphrase);
                }

                var auth = new PrivateKeyAuthenticationMethod(
                    settings.Username,
                    new[] { keyFile }
                );

                var conn = new ConnectionInfo(
                    settings.Host,
                    settings.Port,
                    settings.Username,
                    auth
                );

                var client = new SftpClient(conn);
                // The handler runs during Connect, and CanTrust set to false makes the connection
                // attempt fail.
                client.HostKeyReceived += (s, e) =>
                {
                    e.CanTrust = !settings.StrictHostKeyChecking || IsKnownHost(settings, e);
                };
                return client;
            }
            else
            {
                var sftp = new SftpClient(
                    settings.Host,
                    settings.Port,
                    settings.Username,
                    settings.Password
                );

                // A non-positive TimeoutSec falls back to 10 seconds: 0 gives 10 s, 30 gives 30 s.
                sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(settings.TimeoutSec <= 0 ? 10 : settings.TimeoutSec);
                sftp.HostKeyReceived += (s, e) =>
                {
                    e.CanTrust = !settings.StrictHostKeyChecking || IsKnownHost(settings, e);
                };
                return sftp;
            }
        }

        // --- Internal private helper: checks the received host key against the known_hosts file ---
        private static bool IsKnownHost(SshSettings settings, HostKeyEventArgs e)
        {
            // Variables such as %USERNAME% in the path are expanded; a blank path, a missing file
            // or a missing host key all count as not known.
            var path = Environment.ExpandEnvironmentVariables(settings.KnownHostsPath ?? string.Empty);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || e.HostKey == null)
                return false;

            // Non-default ports use the bracketed form known_hosts stores: host "pi.local" is
            // "pi.local" on 22 and "[pi.local]:2222" on 2222.
            var name = (settings.Port == 22 ? settings.Host : "[" + settings.Host + "]:" + settings.Port).ToLowerInvariant();
            foreach (var raw in File.ReadAllLines(path))
            {
                var parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Comment lines, marker lines starting with @ and lines with fewer than the three
                // fields host list, key type and key are skipped.
                if (parts.Length < 3 || parts[0].StartsWith("#") || parts[0].StartsWith("@"))
                    continue;

                byte[] key;
                // A key field that is not valid Base64 skips the line instead of failing the whole
                // check.
                try { key = Convert.FromBase64String(parts[2]); }
                catch (FormatException) { continue; }

                // A line matches when its key bytes equal the server's key and any comma-separated
                // host entry matches; the key type field is not compared.
                if (key.SequenceEqual(e.HostKey) && parts[0].Split(',').Any(p => HostMatches(p, name)))
                    return true;
            }
            return false;
        }

        // --- Internal private helper: matches a known_hosts host entry (plain or hashed) ---
        private static bool HostMatches(string pattern, string name)
        {
            // Plain entries are compared with the lower-cased name as literal text, ignoring case.
            if (!pattern.StartsWith("|1|"))
                return string.Equals(pattern, name, StringComparison.OrdinalIgnoreCase);

            // A hashed entry "|1|salt|hash" splits into four fields: an empty one, "1", the Base64
            // salt and the Base64 hash.
            var fields = pattern.Split('|');
            if (fields.Length != 4)
                return false;
            try
            {
                // The HMAC-SHA1 of the name, keyed by the decoded salt, is Base64-encoded and
                // compared exactly with the stored hash; a salt that is not valid Base64 means no
                // match.
                using (var hmac = new HMACSHA1(Convert.FromBase64String(fields[2])))
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(name))) == fields[3];
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
