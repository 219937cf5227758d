/*
 * Sends one plain-text mail, with an optional file attachment, through a single synchronous SMTP
 * session built from SmtpSettings. Both the message and the client are disposed at the end, which
 * also releases the attached file.
 */
using System;
using System.Net;
using System.Net.Mail;
using PIVPN.WindowsManager.Models;

namespace PIVPN.WindowsManager.Services
{
    public sealed class SmtpService
    {
        public void SendCertificate(SmtpSettings settings, string recipient, string subject, string body, string certFilePath)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            using (var message = new MailMessage())
            {
                message.From = new MailAddress(settings.FromAddress, settings.FromDisplayName);
                // The recipient string may hold several comma-separated addresses; a null, empty
                // or malformed value throws here, before any connection opens.
                message.To.Add(recipient);
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = false;

                if (!string.IsNullOrEmpty(certFilePath))
                {
                    message.Attachments.Add(new Attachment(certFilePath));
                }

                using (var client = new SmtpClient(settings.Host, settings.Port))
                {
                    // EnableSsl upgrades the connection with STARTTLS, which suits the default
                    // port 587.
                    client.EnableSsl = settings.UseSsl;

                    if (settings.UseAuthentication)
                    {
                        client.Credentials = new NetworkCredential(settings.Username, settings.Password);
                    }
                    else
                    {
                        client.UseDefaultCredentials = false;
                    }

                    client.Send(message);
                }
            }
        }
    }
}
