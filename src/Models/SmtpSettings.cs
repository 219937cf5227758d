/*
 * Holds SMTP server, sender and login settings; authentication is switched on only by a non-blank
 * user name, so a blank one sends mail without credentials.
 */
namespace PIVPN.WindowsManager.Models
{
    public class SmtpSettings
    {
        public string Host { get; set; } = "smtp.example.com";
        public int Port { get; set; } = 587;
        public bool UseSsl { get; set; } = true;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string FromAddress { get; set; } = "pivpn@example.com";
        public string FromDisplayName { get; set; } = "Pi-VPN Manager";

        // Derived property
        public bool UseAuthentication => !string.IsNullOrWhiteSpace(Username);
    }
}
