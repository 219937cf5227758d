using System;
using System.IO;
using Newtonsoft.Json;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Utils;

namespace PIVPN.WindowsManager.Services
{
    /// <summary>
    /// Servizio per importare (decifrare) un pacchetto di configurazione cifrato e ripristinare
    /// i file nella cartella del profilo: %AppData%\Pi-VPN Manager\profiles\PROFILEID\
    /// </summary>
    public static class ConfigImportService
    {
        /// <summary>
        /// Importa il contenuto (cifrato AES) dal file 'encryptedFilePath' usando la password.
        /// Ripristina: profile.json, ldap.json, smtp.json e (opzionali) impostazioni ssh/server.
        /// Restituisce l'ID del profilo ripristinato.
        /// </summary>
        public static string ImportFromEncryptedFile(string encryptedFilePath, string password)
        {
            // All argument checks run before anything touches the disk.
            if (string.IsNullOrWhiteSpace(encryptedFilePath))
                throw new ArgumentException("Missing file path.", nameof(encryptedFilePath));
            if (!File.Exists(encryptedFilePath))
                throw new FileNotFoundException("Configuration file not found.", encryptedFilePath);
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Empty password.", nameof(password));

            string b64 = File.ReadAllText(encryptedFilePath);
            // Nothing is written until the package decrypts and parses with a non-empty ProfileId.
            string json = PasswordCrypto.Decrypt(b64, password);
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidOperationException("The decrypted file is empty.");

            var pkg = JsonConvert.DeserializeObject<ExportPackage>(json);
            if (pkg == null)
                throw new InvalidOperationException("Unable to deserialize the configuration package.");
            if (pkg.Profile == null || string.IsNullOrWhiteSpace(pkg.Profile.ProfileId))
                throw new InvalidOperationException("The package does not contain a valid profile.");

            // Risolvi la subdir per profilo
            string profileId = pkg.Profile.ProfileId;
            // The package's ProfileId becomes the folder name, so importing the same package again
            // overwrites the same files.
            string profileDir = Paths.CurrentProfileRoot(profileId);
            Directory.CreateDirectory(profileDir);

            // 1) profile.json
            const string PROFILE_FILE = "profile.json";
            const string LDAP_FILE = "ldap.json";
            const string SMTP_FILE = "smtp.json";

            // profile.json is always written. ldap.json is written only when Ldap is present, so
            // an existing ldap.json is left alone when the package has none.
            JsonUtil.SaveToFile(Path.Combine(profileDir, PROFILE_FILE), pkg.Profile);

            // 2) LDAP
            if (pkg.Ldap != null)
            {
                JsonUtil.SaveToFile(Path.Combine(profileDir, LDAP_FILE), pkg.Ldap);
            }

            // 3) SMTP (se stringa presente)
            if (!string.IsNullOrWhiteSpace(pkg.SmtpJson))
            {
                // Prova a normalizzare il JSON; se non è valido lo salva così com'è
                SmtpSettings smtp = null;
                try
                {
                    // Parsing into SmtpSettings rewrites the text as indented JSON. Text that does
                    // not parse is still stored verbatim, so it does not fail the import.
                    smtp = JsonConvert.DeserializeObject<SmtpSettings>(pkg.SmtpJson);
                }
                catch { smtp = null; }

                string path = Path.Combine(profileDir, SMTP_FILE);
                if (smtp != null) JsonUtil.SaveToFile(path, smtp);
                else File.WriteAllText(path, pkg.SmtpJson);
            }

            // 4) SSH/Server → settings.json.enc (LEGACY)
            if (pkg.Ssh != null || pkg.Server != null)
            {
                // SSH and server settings go to the shared settings.json.enc in AppRoot, not to
                // the profile folder. Save keeps whichever of the two the package leaves null.
                var cfg = new ConfigManager();
                cfg.Save(pkg.Ssh, pkg.Server);
            }

            return profileId;
        }
    }
}
