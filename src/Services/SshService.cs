/*
 * Runs work on the VPN server over SSH with Renci.SshNet: a quiet connection test, a logged test,
 * streaming of a command's output to an IProgress sink, and file upload by SCP. Each operation
 * runs inside Task.Run and opens and closes its own connection, so nothing is shared between
 * calls. CreateSshClient and BuildAuth turn SshSettings into an authenticated client, and the
 * host-key handlers defer to IsKnownHost and HostMatches when strict checking is on. The token
 * given to Task.Run only stops a task that has not started; only RunCommandStreamAsync checks it
 * while running.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using PIVPN.WindowsManager.Models;

namespace PIVPN.WindowsManager.Services
{
    public class SshService
    {
        // --- Test (no logs) ---
        public Task<Tuple<bool, string>> TestAsync(SshSettings ssh, CancellationToken ct = default)
        {
            // Every failure, including authentication and host-key rejection, comes back as a
            // false tuple with the message rather than as a faulted task.
            return Task.Run(() =>
            {
                try
                {
                    using (var client = CreateSshClient(ssh))
                    {
                        client.Connect();
                        if (!client.IsConnected)
                            return new Tuple<bool,string>(false, "SSH connection failed.");

                        using (var cmd = client.CreateCommand("uname -a"))
                        {
                            var output = cmd.Execute();
                            client.Disconnect();
                            // Success carries the uname -a output after "OK: ", and Trim removes
                            // the trailing newline.
                            return new Tuple<bool,string>(true, ("OK: " + output).Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    return new Tuple<bool,string>(false, "SSH error: " + ex.Message);
                }
            }, ct);
        }

        // --- RunCommandStreamAsync: emits log lines as they arrive ---
        public static Task RunCommandStreamAsync(SshSettings ssh, string command,
                                                 IProgress<string> log, CancellationToken ct)
        {
            // Unlike TestAsync, exceptions here fault the returned task.
            return Task.Run(() =>
            {
                using (var client = CreateSshClient(ssh))
                {
                    client.Connect();

                    using (var cmd = client.CreateCommand(command))
                    {
                        // BeginExecute does not guarantee internal buffering of the entire output;
                        // we'll read the streams as we go for the log.
                        var asyncResult = cmd.BeginExecute();

                        // Both streams are polled on one thread; a Drain call blocks until its
                        // stream reports end or data, which can hold back output from the other
                        // stream.
                        // A cancel signals the remote command, which closes its streams and so
                        // frees a Drain that waits on them.
                        using (ct.Register(() => cmd.CancelAsync()))
                        using (var outStream = cmd.OutputStream)
                        using (var errStream = cmd.ExtendedOutputStream)
                        using (var sr = new StreamReader(outStream, Encoding.UTF8))
                        using (var se = new StreamReader(errStream, Encoding.UTF8))
                        {
                            // Polls every 100 ms until the command finishes, draining stdout and
                            // then stderr on each pass; a cancelled token throws
                            // OperationCanceledException, and the using blocks then dispose
                            // readers, command and client.
                            while (!asyncResult.IsCompleted)
                            {
                                // Cancelling stops reading; the registration above has signalled the
                                // remote command.
                                if (ct.IsCancellationRequested)
                                    ct.ThrowIfCancellationRequested();

                                Drain(sr, log);
                                Drain(se, log);

                                Thread.Sleep(100);
                            }

                            // Drain any remaining content
                            Drain(sr, log);
                            Drain(se, log);

                            // Completes the asynchronous command execution
                            cmd.EndExecute(asyncResult);
                        }
                    }

                    // Disconnect runs only on normal completion; after an exception, disposing the
                    // client closes the session.
                    client.Disconnect();
                }
            }, ct);
        }

        /// <summary>
        /// Reads whole lines until the reader reports end of stream and passes each non-empty one
        /// to log, so blank output lines never appear; log must not be null.
        /// </summary>
        private static void Drain(StreamReader reader, IProgress<string> log)
        {
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (!string.IsNullOrEmpty(line))
                    log.Report(line);
            }
        }

        // --- SCP upload simple (copia archivo remoto) ---
        public static Task UploadFileAsync(SshSettings ssh, string localPath,
                                           string remotePath, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(localPath))
                    throw new FileNotFoundException("Local file not found.", localPath);

                // Ensure remote directory exists (mkdir -p)
                var remoteDir = Path.GetDirectoryName(remotePath);
                // A remote path with no directory part, such as "client.conf", is uploaded into
                // /tmp.
                if (string.IsNullOrEmpty(remoteDir))
                    remoteDir = "/tmp";
                // On Windows Path.GetDirectoryName returns backslashes, so "/home/pi/x.conf" gives
                // "\home\pi", which the replacement turns back into "/home/pi".
                remoteDir = remoteDir.Replace('\\', '/');

                var remoteFile = Path.GetFileName(remotePath);

                using (var client = CreateSshClient(ssh))
                {
                    client.Connect();

                    // mkdir -p creates missing parents and succeeds when the folder already
                    // exists; ShellQuote keeps spaces and shell characters in the path literal.
                    using (var cmd = client.CreateCommand("mkdir -p " + ShellQuote(remoteDir)))
                        cmd.Execute();

                    client.Disconnect();
                }

                // Create SCP with the same credentials/type
                var auth = BuildAuth(ssh);
                // The upload uses a second connection built from the same BuildAuth result, with
                // the same 3 second timeout floor and host-key rule as CreateSshClient.
                using (var scp = new ScpClient(new ConnectionInfo(
                           ssh.Host, ssh.Port, ssh.Username, auth)))
                {
                    scp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(Math.Max(ssh.TimeoutSec, 3));
                    scp.HostKeyReceived += (s, e) =>
                    {
                        e.CanTrust = !ssh.StrictHostKeyChecking || IsKnownHost(ssh, e);
                    };
                    scp.Connect();
                    // The target is the directory joined to the file name with "/", so
                    // "/home/pi/x.conf" is uploaded to "/home/pi/x.conf".
                    using (var fs = File.OpenRead(localPath))
                        scp.Upload(fs, remoteDir + "/" + remoteFile);
                    scp.Disconnect();
                }
            }, ct);
        }

        // --- Helper: quotes a value as a single shell argument ---
        private static string ShellQuote(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' (close,
            // escaped quote, reopen): a'b becomes 'a'\''b', and null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        // --- Helper: builds the authentication (password or private key) ---
        private static AuthenticationMethod BuildAuth(SshSettings ssh)
        {
            // UsePrivateKey alone selects key authentication here; a blank or whitespace
            // passphrase loads the key without one.
            if (ssh.UsePrivateKey)
            {
                if (string.IsNullOrWhiteSpace(ssh.Passphrase))
                    return new PrivateKeyAuthenticationMethod(ssh.Username, new PrivateKeyFile(ssh.PrivateKeyPath));
                else
                    return new PrivateKeyAuthenticationMethod(ssh.Username, new PrivateKeyFile(ssh.PrivateKeyPath, ssh.Passphrase));
            }
            else
            {
                return new PasswordAuthenticationMethod(ssh.Username, ssh.Password);
            }
        }

        // --- Test with logs ---
        public static Task TestWithLogsAsync(SshSettings ssh, IProgress<string> log, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Each step is logged before it runs, so the last log line shows where a failure
                // happened; exceptions fault the task instead of being logged.
                log.Report("== SSH connection test ==");
                log.Report($"Host: {ssh.Host}:{ssh.Port} | User: {ssh.Username}");
                log.Report($"Auth method: {(ssh.UsePrivateKey ? "Private key" : "Password")}");
                log.Report($"Strict Host Key Checking: {(ssh.StrictHostKeyChecking ? "ON" : "OFF")}");
                log.Report(string.Empty);

                using (var client = CreateSshClient(ssh)) // reuse builder for consistency
                {
                    log.Report("Connecting...");
                    client.Connect();
                    if (!client.IsConnected) throw new System.Exception("Connection failed.");
                    log.Report("✔ Connected.");

                    using (var cmd = client.CreateCommand("uname -a"))
                    {
                        log.Report("Running: uname -a");
                        var output = cmd.Execute();
                        log.Report(output.Trim());
                    }

                    using (var cmd = client.CreateCommand("whoami"))
                    {
                        log.Report("Running: whoami");
                        var output = cmd.Execute();
                        log.Report($"Remote user: {output.Trim()}");
                    }

                    // The trailing || true makes the command succeed even when date or uptime
                    // fails, though the log line shows it without that suffix.
                    using (var cmd = client.CreateCommand("date && uptime || true"))
                    {
                        log.Report("Running: date && uptime");
                        var output = cmd.Execute();
                        if (!string.IsNullOrEmpty(output)) log.Report(output.Trim());
                    }

                    client.Disconnect();
                    log.Report("Disconnecting...");
                    log.Report("✔ Test completed without errors.");
                }
            }, ct);
        }

        // --- Common builder: creates an SshClient ---
        private static SshClient CreateSshClient(SshSettings ssh)
        {
            AuthenticationMethod auth = BuildAuth(ssh);

            var client = new SshClient(new ConnectionInfo(
                ssh.Host, ssh.Port, ssh.Username, auth));

            client.KeepAliveInterval = TimeSpan.FromSeconds(10);
            // The timeout has a 3 second floor: TimeoutSec 0 or 2 gives 3 s, and 10 gives 10 s.
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(Math.Max(ssh.TimeoutSec, 3));

            // Host key verification against known_hosts
            client.HostKeyReceived += (s, e) =>
            {
                // With strict checking off every host key is trusted; with it on, only a key
                // IsKnownHost finds, and CanTrust false makes Connect fail.
                e.CanTrust = !ssh.StrictHostKeyChecking || IsKnownHost(ssh, e);
            };

            return client;
        }

        // --- Helper: checks the received host key against the known_hosts file ---
        private static bool IsKnownHost(SshSettings ssh, HostKeyEventArgs e)
        {
            // A blank path, a missing file or a missing host key counts as not known, which
            // rejects the connection under strict checking.
            var path = Environment.ExpandEnvironmentVariables(ssh.KnownHostsPath ?? string.Empty);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || e.HostKey == null)
                return false;

            // Port 22 uses the bare host and other ports the bracketed form, so "pi.local" on 2222
            // becomes "[pi.local]:2222".
            var name = (ssh.Port == 22 ? ssh.Host : "[" + ssh.Host + "]:" + ssh.Port).ToLowerInvariant();
            foreach (var raw in File.ReadAllLines(path))
            {
                var parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || parts[0].StartsWith("#") || parts[0].StartsWith("@"))
                    continue;

                byte[] key;
                try { key = Convert.FromBase64String(parts[2]); }
                catch (FormatException) { continue; }

                // The key field must equal the server's key byte for byte and one comma-separated
                // host entry must match; the key type field is not compared.
                if (key.SequenceEqual(e.HostKey) && parts[0].Split(',').Any(p => HostMatches(p, name)))
                    return true;
            }
            return false;
        }

        // --- Helper: matches a known_hosts host entry (plain or hashed) ---
        private static bool HostMatches(string pattern, string name)
        {
            // Entries without the |1| prefix are compared as literal text, ignoring case.
            if (!pattern.StartsWith("|1|"))
                return string.Equals(pattern, name, StringComparison.OrdinalIgnoreCase);

            // "|1|salt|hash" splits into "", "1", salt and hash; any other field count means no
            // match.
            var fields = pattern.Split('|');
            if (fields.Length != 4)
                return false;
            try
            {
                // The stored hash is the Base64 of the HMAC-SHA1 of the lower-cased name, keyed by
                // the decoded salt; a salt that is not valid Base64 means no match.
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
