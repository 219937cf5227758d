using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PIVPN.WindowsManager.Services;

namespace PIVPN.WindowsManager.Forms
{
    /// <summary>
    /// Boot splash: shows the title, the version, the current boot step and a progress bar
    /// while the boot work runs.
    /// </summary>
    public class SplashForm : BaseForm
    {
        private Label lblTitle;
        private Label lblVersion;
        private Label lblMessage;
        private ProgressBar progress;

        public SplashForm()
        {
            InitializeComponent();
        }

        public void InitializeUI(Image background, string title, string version, string[] messages)
        {
            BackgroundImage = background;
            BackgroundImageLayout = ImageLayout.Zoom;
            lblTitle.Text = title;
            lblVersion.Text = "Version " + version;
            lblMessage.Text = (messages != null && messages.Length > 0) ? messages[0] : string.Empty;
        }

        public void SetProgress(int percent)
        {
            progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, percent));
        }

        /// <summary>
        /// Shows the splash with its own message loop, starts the work once the splash is shown,
        /// shows each reported message and closes when the work ends. A work that throws gives
        /// Success = false with its message.
        /// </summary>
        public Task<BootResult> RunAsync(Func<IProgress<string>, CancellationToken, Task<BootResult>> work)
        {
            Task<BootResult> task = null;
            Shown += async (s, e) =>
            {
                // Created on the UI thread, so reports from the work land on it.
                var messages = new Progress<string>(m => lblMessage.Text = m);
                task = Guard(work, messages);
                await task;
                Close();
            };
            Application.Run(this);
            return task;
        }

        private static async Task<BootResult> Guard(Func<IProgress<string>, CancellationToken, Task<BootResult>> work, IProgress<string> messages)
        {
            try
            {
                return await work(messages, CancellationToken.None);
            }
            catch (Exception ex)
            {
                return new BootResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        private void InitializeComponent()
        {
            lblTitle = new Label
            {
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Location = new Point(20, 20),
                Size = new Size(440, 40),
                BackColor = Color.Transparent
            };
            lblVersion = new Label { Location = new Point(22, 62), Size = new Size(440, 20), BackColor = Color.Transparent };
            lblMessage = new Label { Location = new Point(22, 200), Size = new Size(440, 20), BackColor = Color.Transparent };
            progress = new ProgressBar { Location = new Point(20, 225), Size = new Size(440, 18), Minimum = 0, Maximum = 100 };

            ClientSize = new Size(480, 260);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            BackColor = Color.White;
            Text = "Pi-VPN Manager";
            Controls.AddRange(new Control[] { lblTitle, lblVersion, lblMessage, progress });
        }
    }
}
