using System;
using System.IO;

namespace PIVPN.WindowsManager.Utils
{
    /// <summary>
    /// All locations sit under the current user's roaming AppData folder.
    /// </summary>
    internal static class Paths
    {
        // Nome cartella “solo spazi”
        public const string CanonicalFolderName = "Pi-VPN Manager";

        // Vecchi nomi usati nelle versioni precedenti (consentono la migrazione automatica)
        private static readonly string[] LegacyFolderNames = new[]
        {
            "PiVpnManager",
            "PIVPNManager",
            "Pi-VPN.WindowsManager",
            "Pi-VPN Windows Manager"
        };

        /// <summary>Root di stato app: %AppData%\Pi-VPN Manager</summary>
        public static string AppRoot =>
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CanonicalFolderName);

        /// <summary>Cartella dove risiedono tutti i profili.</summary>
        public static string ProfilesRoot => Path.Combine(AppRoot, "profiles");

        /// <summary>Percorso della subcartella dello specifico profilo, secondo ProfileId.</summary>
        public static string CurrentProfileRoot(string profileId) =>
            Path.Combine(ProfilesRoot, profileId);

        /// <summary>Crea struttura base + migra cartelle legacy se presenti.</summary>
        public static void EnsureBase()
        {
            // CreateDirectory does nothing when the folder exists, so calling EnsureBase
            // repeatedly is harmless.
            Directory.CreateDirectory(AppRoot);
            Directory.CreateDirectory(ProfilesRoot);
            MigrateLegacyFolders();
        }

        /// <summary>
        /// Migra file da cartelle legacy (en/it) alla cartella unica 'Pi-VPN Manager'.
        /// - Se in destinazione manca il file → Move
        /// - Se esiste → copia solo se la sorgente è più recente
        /// - Alla fine, se la cartella legacy è vuota → la rimuove
        /// </summary>
        private static void MigrateLegacyFolders()
        {
            // Only top-level files are migrated. Subfolders stay behind, which keeps the legacy
            // folder non-empty so it is never deleted.
            foreach (var name in LegacyFolderNames)
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
                if (!Directory.Exists(dir)) continue;

                // An error stops the rest of this folder only; the remaining legacy names are
                // still processed.
                try
                {
                    foreach (var src in Directory.GetFiles(dir))
                    {
                        var dst = Path.Combine(AppRoot, Path.GetFileName(src));
                        if (!File.Exists(dst))
                        {
                            // A moved file disappears from the legacy folder. A copied one stays,
                            // so that folder remains and is scanned again on the next call.
                            File.Move(src, dst);
                        }
                        else
                        {
                            var si = new FileInfo(src);
                            var di = new FileInfo(dst);
                            // When timestamps are equal or the source is older, the destination is
                            // left untouched.
                            if (si.LastWriteTimeUtc > di.LastWriteTimeUtc)
                                File.Copy(src, dst, overwrite: true);
                        }
                    }

                    // Directory.Delete without recursion throws on a non-empty folder, hence the
                    // emptiness check.
                    if (Directory.GetFileSystemEntries(dir).Length == 0)
                        Directory.Delete(dir);
                }
                catch
                {
                    // best-effort
                }
            }
        }
    }
}
