namespace PIVPN.WindowsManager.Models
{
    public class ServerSettings
    {
        /// <summary>
        /// PiVPN type: "WireGuard" or "OpenVPN"
        /// </summary>
        public string PiVpnType { get; set; } = "WireGuard";

        /// <summary>
        /// Local PiVPN installation path (optional)
        /// </summary>
        public string PiVpnInstallPath { get; set; } = "/etc/pivpn";

        /// <summary>
        /// Absolute path on the server where client certificates are stored
        /// </summary>
        public string CertsPath { get; set; } = "";

        /// <summary>
        /// Free notes about the server
        /// </summary>
        public string Notes { get; set; } = "";
    }
}
