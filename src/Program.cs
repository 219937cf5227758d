using PIVPN.WindowsManager.Forms;
using PIVPN.WindowsManager.Services;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PIVPN.WindowsManager
{
    /// <summary>
    /// Startup flow: show the splash, look for a stored profile, then either lead the user to
    /// registration or open LoginForm with the profile found. The process ends when Main returns.
    /// </summary>
    internal static class Program
    {
        // Limiti di sicurezza per l'immagine opzionale dello splash
        private const int MaxImageBytes = 5 * 1024 * 1024; // 5 MB
        /// <summary>
        /// Images wider or taller than this many pixels are rejected, and the splash then gets a
        /// null image.
        /// </summary>
        private const int MaxDimension = 2500;             // px per lato

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs, the
        /// clipboard and COM-based controls.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Both calls must run before the first form is created.
            // SetCompatibleTextRenderingDefault throws once any window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Immagine opzionale (se manca, continuiamo con null)
            Image bgImage = LoadImageNoLockSafe(Path.Combine(Application.StartupPath, "Assets", "LogoLanmemex_Base.png"));

            // Messaggi "fake" dei controlli automatici
            string[] autoMessages =
            {
                "Checking user profile…",
                "Loading configuration…",
                "Checking connection…",
                "Testing LDAP…",
                "Testing SMTP…"
            };

            // Istanze necessarie per il controllo esistenza profilo
            var splash = new SplashForm();
            // The worker below reports autoMessages by index 0 to 4, so the array must keep at
            // least five entries or the worker throws IndexOutOfRangeException.
            splash.InitializeUI(bgImage, "Pi-VPN Manager", Application.ProductVersion, autoMessages);
            var pm = new ProfileManager();

            // Wrapper sul BootService: step visivi fake (testi + progress) PRIMA di avviare i controlli reali
            var result = splash.RunAsync((progress, ct) => Task.Run(async () =>
            {
                // Step n of 5 gives round(100 * n / 5): 20, 40, 60, 80, 100. The clamp keeps the
                // bar at 100 if more steps are reported than there are messages.
                int totalSteps = autoMessages.Length;
                int currentStep = 0;

                // Step 1: messaggio + progress
                progress.Report(autoMessages[0]);
                currentStep++;
                int percent = (int)Math.Round(100.0 * currentStep / totalSteps);
                if (percent > 100) percent = 100;
                // The worker runs on a thread-pool thread, so the progress bar is set on the
                // splash's UI thread through Invoke.
                splash.Invoke((Action)(() => splash.SetProgress(percent)));
                // Passing ct makes the pause end with a cancellation exception as soon as the
                // token is cancelled.
                await Task.Delay(700, ct);

                // Check profilo reale
                bool hasProfile = pm.TryGetAnyProfile(out var profileId);

                progress.Report(autoMessages[1]);
                currentStep++;
                percent = (int)Math.Round(100.0 * currentStep / totalSteps);
                if (percent > 100) percent = 100;
                splash.Invoke((Action)(() => splash.SetProgress(percent)));
                await Task.Delay(700, ct);

                progress.Report(autoMessages[2]);
                currentStep++;
                percent = (int)Math.Round(100.0 * currentStep / totalSteps);
                if (percent > 100) percent = 100;
                splash.Invoke((Action)(() => splash.SetProgress(percent)));
                await Task.Delay(700, ct);

                progress.Report(autoMessages[3]);
                currentStep++;
                percent = (int)Math.Round(100.0 * currentStep / totalSteps);
                if (percent > 100) percent = 100;
                splash.Invoke((Action)(() => splash.SetProgress(percent)));
                await Task.Delay(700, ct);

                progress.Report(autoMessages[4]);
                currentStep++;
                percent = (int)Math.Round(100.0 * currentStep / totalSteps);
                if (percent > 100) percent = 100;
                splash.Invoke((Action)(() => splash.SetProgress(percent)));
                await Task.Delay(700, ct);

                // Se non esiste profilo, segnala subito alla Main per aprire la registrazione
                if (!hasProfile)
                {
                    // Success stays true when no profile exists. The caller separates the two
                    // outcomes only through ProfileExists.
                    return new BootResult
                    {
                        Success = true,
                        ProfileExists = false,
                        ProfileId = null
                    };
                }

                // Profilo c'è → restituisci ProfileId della subcartella
                return new BootResult
                {
                    Success = true,
                    ProfileExists = true,
                    ProfileId = profileId
                };
            }, ct)).GetAwaiter().GetResult();

            // A failed boot ends the process without opening any form. The error box appears only
            // when a message was supplied.
            if (!result.Success)
            {
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                    MessageBox.Show(result.ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return; // Uscita SENZA lanciare LoginForm
            }

            // Dopo aver chiuso lo splash, decidi cosa aprire:
            if (!result.ProfileExists)
            {
                // Owner invisibile per tenere ClickOnce attaccato ai form che stai mostrando
                using (var owner = new Form())
                {
                    // The owner form sits off-screen with zero size. It still gets a window handle
                    // and a taskbar button, so the message box and the registration form have a
                    // real parent.
                    owner.StartPosition = FormStartPosition.Manual;
                    owner.Location = new Point(-2000, -2000);   // off-screen
                    owner.Size = new Size(0, 0);
                    owner.ShowInTaskbar = true;                // <<< gira l'icona in taskbar
                    // If the icon file is missing, the executable's associated icon is used
                    // instead. Any failure while loading either one leaves the form without an
                    // icon rather than stopping startup.
                    string iconPath = System.IO.Path.Combine(Application.StartupPath, "Assets", "Icons", "1-c74b514a.ico");
                    try
                    {
                        if (System.IO.File.Exists(iconPath))
                            owner.Icon = new Icon(iconPath);
                        else
                            owner.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); // fallback: icona app
                    }
                    catch
                    {
                        owner.Icon = null;
                    }
                    // Hiding the form in Load keeps its handle, so owner remains valid as a dialog
                    // parent.
                    owner.Load += (s, e) => owner.Hide(); // nasconde subito, ma non rompe l’handle
                    owner.Show();

                    var res = MessageBox.Show(
                        owner,
                        "To proceed you must create a user profile.\n\nPress OK to open the registration screen.",
                        "User profile missing",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Information);

                    // Cancel ends the application without registration.
                    if (res != DialogResult.OK)
                        return;

                    using (var reg = new RegistrationForm())
                    {
                        // When registration closes, Main returns and the process exits. LoginForm
                        // runs only when a profile already existed at boot.
                        reg.ShowDialog(owner); // modale con owner valido → niente ClickOnce fuori finestra
                    }
                }
                return;
            }

            // Avvia l’app principale se profilo OK (UX semplificata: niente login al boot)
            Application.Run(new LoginForm(result.ProfileId) { StartPosition = FormStartPosition.CenterScreen });
        }

        /// <summary>
        /// Carica l'immagine in modo sicuro:
        /// - verifica esistenza e dimensioni del file;
        /// - legge il file in memoria (non tiene handle aperti);
        /// - valuta le dimensioni e crea una copia del bitmap (nessun lock sul file).
        /// Ritorna null se il file manca o non risulta valido.
        /// </summary>
        private static Image LoadImageNoLockSafe(string path)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                // Limite preventivo lato filesystem
                var fi = new FileInfo(path);
                // The file size is checked on disk before any read, so an oversized file is never
                // loaded. Zero-length files are rejected too.
                if (fi.Length <= 0 || fi.Length > MaxImageBytes)
                    return null;

                // Carica INTERAMENTE il contenuto in memory (no handle di file persistente)
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var ms = new MemoryStream())
                {
                    // The whole file is buffered so the file handle closes when this block ends. A
                    // GDI+ image keeps reading its source stream, which is why a Bitmap copy is
                    // returned instead of tmp.
                    fs.CopyTo(ms);
                    // The size is checked again because the file can change between FileInfo and
                    // the read.
                    if (ms.Length == 0 || ms.Length > MaxImageBytes)
                        return null;

                    // CopyTo leaves the position at the end. Without rewinding, Image.FromStream
                    // would find no data and throw.
                    ms.Position = 0;

                    // Usa l'immagine e poi crea una copia "pulita" (Bitmap) senza collegamenti allo stream
                    using (var tmp = Image.FromStream(ms))
                    {
                        // Fail-fast su dimensioni anomale
                        if (tmp.Width <= 0 || tmp.Height <= 0 || tmp.Width > MaxDimension || tmp.Height > MaxDimension)
                            return null;

                        // Copia indipendente: può essere disposata dal chiamante senza toccare lo stream
                        return new Bitmap(tmp);
                    }
                }
            }
            catch
            {
                // Qualsiasi problema → nessun bg image
                return null;
            }
        }
    }
}
