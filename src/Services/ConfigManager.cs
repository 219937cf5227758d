using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using Newtonsoft.Json;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Utils;
using System.Security.Principal;

namespace PIVPN.WindowsManager.Services
{
    /// <summary>
    /// Keeps SSH and server settings together in one AES-encrypted JSON file, settings.json.enc in
    /// AppRoot. The file layout is a 16-byte IV followed by the ciphertext.
    /// </summary>
    public class ConfigManager
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("PIVPN-WM::SALT::v1");

        /// <summary>
        /// PBKDF2 at 100,000 iterations is slow, so the key is computed at most once per process.
        /// ExecutionAndPublication makes concurrent first callers share one result.
        /// </summary>
        private static readonly Lazy<byte[]> _derivedKey =
        new Lazy<byte[]>(ComputeDerivedKey, LazyThreadSafetyMode.ExecutionAndPublication);

        // Wrapper interno: Server può mancare → sarà creato come nuova istanza
        private class Root
        {
            public SshSettings Ssh { get; set; }
            public ServerSettings Server { get; set; }

            /// <summary>
            /// Both sections start as defaults so a JSON object missing either one still yields
            /// non-null parts. An explicit null in the JSON is handled after deserializing.
            /// </summary>
            public Root()
            {
                Ssh = new SshSettings();
                Server = new ServerSettings();
            }
        }

        private readonly string _baseDir;   // %AppData%\Pi-VPN Manager
        private readonly string _filePath;  // %AppData%\Pi-VPN Manager\settings.json.enc

        /// <summary>
        /// EnsureBase runs first, so a legacy settings.json.enc is moved into AppRoot before
        /// _filePath is read.
        /// </summary>
        public ConfigManager()
        {
            // Assicura struttura + migrazione legacy-folder
            Paths.EnsureBase();
            _baseDir = Paths.AppRoot;
            _filePath = Path.Combine(_baseDir, "settings.json.enc");
        }

        /// <summary>
        /// Carica SSH e Server. Se manca qualcosa, assicura istanze valide.
        /// </summary>
        public Tuple<SshSettings, ServerSettings> Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                    return Tuple.Create(new SshSettings(), new ServerSettings());

                byte[] raw = File.ReadAllBytes(_filePath);
                Root root;
                // The per-user key is tried first, then the derived key. If both throw, the outer
                // catch returns defaults.
                try
                {
                    // Calling UserKey here also creates settings.key when it is absent, even if
                    // the file then turns out to be a legacy one.
                    root = JsonConvert.DeserializeObject<Root>(Decrypt(raw, UserKey()));
                }
                catch
                {
                    // A file written before the per-user key is read with the derived key; the
                    // next Save writes it with the per-user key.
                    root = JsonConvert.DeserializeObject<Root>(Decrypt(raw, DeriveKey()));
                }

                root = root ?? new Root();
                if (root.Ssh == null) root.Ssh = new SshSettings();
                if (root.Server == null) root.Server = new ServerSettings();

                return Tuple.Create(root.Ssh, root.Server);
            }
            catch
            {
                // In caso di qualsiasi errore, ritorna istanze di default (Server inizializzato)
                return Tuple.Create(new SshSettings(), new ServerSettings());
            }
        }

        /// <summary>
        /// Salva SSH e Server insieme (JSON + AES).
        /// </summary>
        public void Save(SshSettings ssh, ServerSettings server)
        {
            // Carica l'esistente per evitare null su un lato se l'altro non è stato passato
            var existing = Load();

            // After an unreadable or missing file, Load returns defaults. Any side passed as null
            // is then saved as those defaults.
            var root = new Root
            {
                Ssh = ssh ?? existing.Item1 ?? new SshSettings(),
                Server = server ?? existing.Item2 ?? new ServerSettings()
            };

            string json = JsonConvert.SerializeObject(root, Formatting.Indented);
            // Encrypt always uses UserKey, so every Save rewrites a legacy file under the per-user
            // key.
            byte[] data = Encrypt(json);

            Directory.CreateDirectory(_baseDir);
            File.WriteAllBytes(_filePath, data);
        }

        private static byte[] Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = UserKey();
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    // The IV is stored in clear ahead of the ciphertext. Decrypt reads back
                    // BlockSize / 8 = 16 bytes.
                    ms.Write(aes.IV, 0, aes.IV.Length);

                    // Disposing the CryptoStream writes the final padded block, so ToArray must
                    // stay after this using.
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs, Encoding.UTF8))
                        sw.Write(plainText);

                    return ms.ToArray();
                }
            }
        }

        private static string Decrypt(byte[] data, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;

                int ivLen = aes.BlockSize / 8;
                // Data shorter than an IV cannot be valid. Throwing lets Load fall back to the
                // other key or to defaults.
                if (data.Length < ivLen) throw new CryptographicException("Invalid data");

                var iv = new byte[ivLen];
                Buffer.BlockCopy(data, 0, iv, 0, ivLen);
                aes.IV = iv;

                using (var ms = new MemoryStream(data, ivLen, data.Length - ivLen))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs, Encoding.UTF8))
                    return sr.ReadToEnd();
            }
        }
        private static byte[] DeriveKey() => _derivedKey.Value;

        /// <summary>
        /// The settings key: 32 random bytes made on first use and kept in settings.key beside the
        /// settings, protected with DPAPI for the current user.
        /// </summary>
        private static byte[] UserKey()
        {
            var keyPath = Path.Combine(Paths.AppRoot, "settings.key");
            // Unprotect returns empty on any failure, for example a different Windows user or a
            // damaged file. A new key is then generated and overwrites settings.key, and settings
            // saved under the old key no longer open with the per-user key.
            var stored = File.Exists(keyPath) ? Dpapi.Unprotect(File.ReadAllText(keyPath)) : string.Empty;
            if (stored.Length > 0)
                return Convert.FromBase64String(stored);

            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            // The key is saved before it is returned, so the next call finds the same bytes.
            // AppRoot must already exist, which the constructor's EnsureBase guarantees.
            File.WriteAllText(keyPath, Dpapi.Protect(Convert.ToBase64String(key)));
            return key;
        }

        // Key of the files written before settings.key: it comes from public values alone (the
        // account's SID and a fixed salt), so it is only used to read those files.
        private static byte[] ComputeDerivedKey()
        {
            string sid = null;
            try
            {
                var user = WindowsIdentity.GetCurrent()?.User; // SecurityIdentifier
                if (user != null) sid = user.Value;            // es. S-1-5-21-...
            }
            catch { /* best-effort */ }
            if (string.IsNullOrEmpty(sid))
                sid = "NO-SID"; // fallback deterministico

            // "IKM" = SHA256("PIVPN-WM|" + SID)  → 32 byte
            byte[] ikm;
            using (var sha = SHA256.Create())
                ikm = sha.ComputeHash(Encoding.UTF8.GetBytes("PIVPN-WM|" + sid));

            // PBKDF2 100k con Salt statico → 32 byte (AES-256)
            try
            {
                // ikm is cleared in finally even when derivation throws. The derived key itself is
                // kept in the Lazy.
                using (var pbkdf2 = new Rfc2898DeriveBytes(ikm, Salt, 100_000))
                    return pbkdf2.GetBytes(32);
            }
            finally
            {
                if (ikm != null) Array.Clear(ikm, 0, ikm.Length); // best-effort wipe
            }
        }
    }
}
