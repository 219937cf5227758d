/*
 * Shows a fixed-size About dialog with product, version, author, contact and release-note text, a
 * logo and three link labels. The constructor builds the controls first, then overwrites their
 * placeholder texts and loads the logo from the first existing path among several candidates under
 * the executable folder. Each link label hands a target to Process.Start and shows any launch
 * error in a message box. The Close button closes the form, and Dispose releases the loaded logo
 * image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PIVPN.WindowsManager.Forms
{
    public class AboutForm : BaseForm
    {
        private System.ComponentModel.IContainer components;
        private PictureBox picLogo;
        private Label lblProduct;
        private Label lblVersion;
        private Label lblAuthor;
        private LinkLabel lblContact;
        private Label lblNotes;
        private Label lblNotesContent;
        private Label lblFooterCopy;
        private LinkLabel lblWebsite;
        private LinkLabel lblPaypal;
        private Button btnClose;

        public AboutForm()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes into the labels and picture
            // box that InitializeComponent creates. The texts set here replace the designer
            // placeholders.
            InitializeAboutData();
        }

        /// <summary>
        /// Inicializálja a verziót, szerzőt, logot és egyéb információkat.
        /// </summary>
        private void InitializeAboutData()
        {
            lblProduct.Text = "Pi-VPN Manager for Windows";
            // ProductVersion is read from the running application's assembly version attributes,
            // so this label follows the build without any edit to the form.
            lblVersion.Text = "Version: " + Application.ProductVersion;
            lblAuthor.Text = "Developed by: Jane Doe (Example Software)";
            lblContact.Text = "Info or bug: support@vendor.example";
            lblNotes.Text = "Version notes:";
            lblNotesContent.Text = "- SSH configuration manager\n- Active Directory login & authorization\n- Certificate viewer + JSON export\n- Auto-sync script deployment\n- SMTP service integration";
            lblFooterCopy.Text = "© 2025 Example Software – All rights reserved";

            // Loading the logo is best effort. A missing file or an unreadable image is only
            // written to the console, and the dialog still opens without a logo.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // Lehetséges relatív elérési útvonalak a futtatható fájl mappájából számítva
                string[] possiblePaths = new[]
                {
            Path.Combine(baseDir, "Assets", "LogoLanmemex_Base.png"),
            Path.Combine(baseDir, "Assets", "Icons", "LogoLanmemex_Base.png"),
            Path.Combine(baseDir, "Assets", "Images", "LogoLanmemex_Base.png"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Assets", "LogoLanmemex_Base.png")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Assets", "Icons", "LogoLanmemex_Base.png")),
        };

                // Candidates are checked in array order and the first existing file wins. For
                // example, with a base directory of X\bin\Debug\, the fourth candidate resolves to
                // the Assets folder directly under X.
                string foundPath = null;
                foreach (var path in possiblePaths)
                {
                    if (File.Exists(path))
                    {
                        foundPath = path;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(foundPath))
                {
                    // Zoom scales the image to fit the 120 by 60 box and keeps its aspect ratio.
                    picLogo.SizeMode = PictureBoxSizeMode.Zoom;
                    picLogo.Image = Image.FromFile(foundPath);
                }
                else
                {
                    Console.WriteLine("[ABOUT] Logo not found in any known path.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ABOUT] Error loading logo: " + ex.Message);
            }

        }

        private void lblContact_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // If the launch fails, for example because no mail handler is registered, the error is
            // shown to the user and does not escape the click handler.
            try
            {
                Process.Start("mailto:support@vendor.example?subject=Pi-VPN Manager - Support Request");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open mail client:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Works like the contact link: the address goes to Process.Start, and any launch error
        /// becomes an error message box.
        /// </summary>
        private void lblWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("https://www.vendor.example");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open the website:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same pattern as the other links. A failed launch is reported in a message box and does
        /// not close the dialog.
        /// </summary>
        private void lblPaypal_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open PayPal:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Disposes the component container, then the logo image, and only then the base form. All
        /// of this is skipped when disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Image.FromFile keeps the logo file open until the image is disposed.
            if (disposing)
                picLogo.Image?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout that creates the controls, places them in a 400 by 405 fixed
        /// dialog centred on its parent, and wires the link and button handlers.
        /// InitializeAboutData overwrites the placeholder texts set here.
        /// </summary>
        private void InitializeComponent()
        {
            picLogo = new PictureBox();
            lblProduct = new Label();
            lblVersion = new Label();
            lblAuthor = new Label();
            lblContact = new LinkLabel();
            lblNotes = new Label();
            lblNotesContent = new Label();
            lblFooterCopy = new Label();
            lblWebsite = new LinkLabel();
            lblPaypal = new LinkLabel();
            btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
            SuspendLayout();
            //
            // picLogo
            //
            picLogo.Location = new Point(140, 10);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(120, 60);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 0;
            picLogo.TabStop = false;
            //
            // lblProduct
            //
            lblProduct.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblProduct.Location = new Point(20, 75);
            lblProduct.Name = "lblProduct";
            lblProduct.Size = new Size(360, 20);
            lblProduct.TabIndex = 1;
            lblProduct.Text = "Pi-VPN Manager for Windows";
            lblProduct.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblVersion
            //
            lblVersion.Font = new Font("Segoe UI", 8F);
            lblVersion.Location = new Point(20, 95);
            lblVersion.Name = "lblVersion";
            lblVersion.Size = new Size(360, 18);
            lblVersion.TabIndex = 2;
            lblVersion.Text = "Version: x.x.x.x";
            lblVersion.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblAuthor
            //
            lblAuthor.Font = new Font("Segoe UI", 8F);
            lblAuthor.Location = new Point(20, 115);
            lblAuthor.Name = "lblAuthor";
            lblAuthor.Size = new Size(360, 18);
            lblAuthor.TabIndex = 3;
            lblAuthor.Text = "Developed by: ...";
            lblAuthor.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblContact
            //
            lblContact.Font = new Font("Segoe UI", 8F);
            lblContact.Location = new Point(20, 135);
            lblContact.Name = "lblContact";
            lblContact.Size = new Size(360, 18);
            lblContact.TabIndex = 4;
            lblContact.TabStop = true;
            lblContact.Text = "Info or bug: jane.doe@vendor.example";
            lblContact.TextAlign = ContentAlignment.MiddleCenter;
            lblContact.LinkColor = Color.Blue;
            lblContact.ActiveLinkColor = Color.Red;
            lblContact.VisitedLinkColor = Color.Purple;
            lblContact.LinkBehavior = LinkBehavior.HoverUnderline;
            lblContact.LinkClicked += new LinkLabelLinkClickedEventHandler(lblContact_LinkClicked);
            //
            // lblNotes
            //
            lblNotes.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            lblNotes.Location = new Point(20, 160);
            lblNotes.Name = "lblNotes";
            lblNotes.Size = new Size(360, 18);
            lblNotes.TabIndex = 5;
            lblNotes.Text = "Version notes:";
            //
            // lblNotesContent
            //
            lblNotesContent.Font = new Font("Segoe UI", 8F);
            lblNotesContent.Location = new Point(20, 178);
            lblNotesContent.Name = "lblNotesContent";
            lblNotesContent.Size = new Size(360, 120);
            lblNotesContent.TabIndex = 6;
            lblNotesContent.Text = "";
            //
            // lblFooterCopy
            //
            lblFooterCopy.Font = new Font("Segoe UI", 8F);
            lblFooterCopy.Location = new Point(20, 300);
            lblFooterCopy.Name = "lblFooterCopy";
            lblFooterCopy.Size = new Size(360, 15);
            lblFooterCopy.TabIndex = 7;
            lblFooterCopy.Text = "© 2025 Example Software – All rights reserved";
            lblFooterCopy.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblWebsite
            //
            lblWebsite.Font = new Font("Segoe UI", 8F);
            lblWebsite.Location = new Point(20, 317);
            lblWebsite.Name = "lblWebsite";
            lblWebsite.Size = new Size(360, 18);
            lblWebsite.TabIndex = 8;
            lblWebsite.TabStop = true;
            lblWebsite.Text = "Website: https://www.vendor.example";
            lblWebsite.TextAlign = ContentAlignment.MiddleCenter;
            lblWebsite.LinkColor = Color.Blue;
            lblWebsite.ActiveLinkColor = Color.Red;
            lblWebsite.VisitedLinkColor = Color.Purple;
            lblWebsite.LinkBehavior = LinkBehavior.HoverUnderline;
            lblWebsite.LinkClicked += new LinkLabelLinkClickedEventHandler(lblWebsite_LinkClicked);
            //
            // lblPaypal
            //
            lblPaypal.Font = new Font("Segoe UI", 8F);
            lblPaypal.Location = new Point(20, 335);
            lblPaypal.Name = "lblPaypal";
            lblPaypal.Size = new Size(360, 18);
            lblPaypal.TabIndex = 9;
            lblPaypal.TabStop = true;
            lblPaypal.Text = "Support me on PayPal";
            lblPaypal.TextAlign = ContentAlignment.MiddleCenter;
            lblPaypal.LinkColor = Color.Blue;
            lblPaypal.ActiveLinkColor = Color.Red;
            lblPaypal.VisitedLinkColor = Color.Purple;
            lblPaypal.LinkBehavior = LinkBehavior.HoverUnderline;
            lblPaypal.LinkClicked += new LinkLabelLinkClickedEventHandler(lblPaypal_LinkClicked);
            //
            // btnClose
            //
            btnClose.Location = new Point(300, 365);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(80, 28);
            btnClose.TabIndex = 10;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += new EventHandler(btnClose_Click);
            //
            // AboutForm
            //
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(400, 405);
            Controls.Add(btnClose);
            Controls.Add(lblPaypal);
            Controls.Add(lblWebsite);
            Controls.Add(lblFooterCopy);
            Controls.Add(lblNotesContent);
            Controls.Add(lblNotes);
            Controls.Add(lblContact);
            Controls.Add(lblAuthor);
            Controls.Add(lblVersion);
            Controls.Add(lblProduct);
            Controls.Add(picLogo);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "About";
            ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
            ResumeLayout(false);
        }
    }
}
