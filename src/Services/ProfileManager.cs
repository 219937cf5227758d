using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Utils;

namespace PIVPN.WindowsManager.Services
{
    /// <summary>
    /// Stores each profile as JSON files inside a per-profile folder below Paths.ProfilesRoot.
    /// </summary>
    public class ProfileManager
    {
        public ProfileManager()
        {
            // Creates the base folders at construction so later directory enumeration does not
            // fail on a first run.
            Paths.EnsureBase();
        }

        public bool TryGetAnyProfile(out string profileId)
        {
            Paths.EnsureBase();
            var dirs = Directory.GetDirectories(Paths.ProfilesRoot);
            if (dirs.Length == 0)
            {
                profileId = null;
                return false;
            }
            // "Any" profile is the first folder returned by the file system, whose order is not
            // guaranteed; the folder name is taken as the profile id.
            profileId = Path.GetFileName(dirs.First());
            return true;
        }

        public Profile LoadProfile(string profileId)
        {
            // Both a blank id and a missing profile.json give null, not an exception, so callers
            // must check for null.
            if (string.IsNullOrWhiteSpace(profileId))
                return null;

            var root = Paths.CurrentProfileRoot(profileId);
            var path = Path.Combine(root, "profile.json");
            if (!File.Exists(path))
                return null;

            return JsonUtil.FromJsonFile<Profile>(path);
        }

        public void SaveProfile(Profile profile)
        {
            // profile must be non-null, because its ProfileId chooses the target folder; the
            // folder is created if absent.
            var root = Paths.CurrentProfileRoot(profile.ProfileId);
            Directory.CreateDirectory(root);
            var path = Path.Combine(root, "profile.json");
            JsonUtil.SaveToFile(path, profile);
        }

        public LdapConfig LoadLdap(string profileId)
        {
            var root = Paths.CurrentProfileRoot(profileId);
            var path = Path.Combine(root, "ldap.json");
            // Unlike LoadProfile, a missing ldap.json throws rather than returning null.
            if (!File.Exists(path))
                throw new FileNotFoundException("LDAP configuration not found: " + path);

            var cfg = JsonUtil.LoadFromFile<LdapConfig>(path);
            // A file that deserializes to null yields the constructor defaults, not null.
            if (cfg == null)
                return new LdapConfig();

            // Decrypt BindPwdEnc → BindPassword if BindPassword is empty
            if (string.IsNullOrEmpty(cfg.BindPassword) && !string.IsNullOrEmpty(cfg.BindPwdEnc))
            {
                try
                {
                    // A password already present in the file takes precedence over the encrypted
                    // copy.
                    cfg.BindPassword = Dpapi.Unprotect(cfg.BindPwdEnc);
                }
                catch
                {
                    // If decryption fails, we leave it empty (the wizard will prompt again)
                }
            }

            // Alias support: if Filter is empty but TestFilter exists → use TestFilter
            if (string.IsNullOrEmpty(cfg.Filter) && !string.IsNullOrEmpty(cfg.TestFilter))
                cfg.Filter = cfg.TestFilter;

            // Filter is copied from TestFilter only when Filter is empty, so a saved Filter always
            // wins.
            return cfg;
        }

        /// <summary>
        /// Saves LDAP settings using the ProfileId (computes the "current" folder).
        /// - URL ldaps:// → forces UseSsl=true; ldap:// → UseSsl=false
        /// - BindPassword → persisted encrypted in BindPwdEnc (never in plaintext)
        /// </summary>
        public void SaveLdap(string profileId, LdapConfig cfg)
        {
            // cfg is modified in place: UseSsl may change and BindPassword is cleared, so the
            // caller's object no longer holds the plaintext after saving.
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));

            // Align UseSsl with URL (ldaps://, ldap://)
            if (cfg.Url != null)
            {
                // A URL without a scheme leaves UseSsl at its current value.
                if (cfg.Url.StartsWith("ldaps://", StringComparison.OrdinalIgnoreCase))
                    cfg.UseSsl = true;
                else if (cfg.Url.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase))
                    cfg.UseSsl = false;
            }

            // Encrypt password if present
            if (!string.IsNullOrEmpty(cfg.BindPassword))
            {
                try
                {
                    // If encryption throws, BindPwdEnc keeps whatever it held before, so an
                    // earlier encrypted password can remain on disk.
                    cfg.BindPwdEnc = Dpapi.Protect(cfg.BindPassword);
                }
                catch
                {
                    // If DPAPI fails, we don't throw — the password is simply not stored.
                }

                // Never persist plaintext
                cfg.BindPassword = null;
            }

            var root = Paths.CurrentProfileRoot(profileId);
            Directory.CreateDirectory(root);
            var path = System.IO.Path.Combine(root, "ldap.json");

            JsonUtil.SaveToFile(path, cfg);
        }

        public string GetProfilePath(string profileId)
        {
            return Paths.CurrentProfileRoot(profileId);
        }
    }
}
