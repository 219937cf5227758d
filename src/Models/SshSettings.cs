namespace PIVPN.WindowsManager.Models
{
    public class SshSettings
    {
        public string Host { get; set; } = "192.168.1.1";
        public int Port { get; set; } = 22;
        public string Username { get; set; } = "pi";

        /// <summary>
        /// True: use private key; False: use password
        /// </summary>
        public bool UsePrivateKey { get; set; } = true;

        /// <summary>
        /// Path to private key in PEM format
        /// </summary>
        public string PrivateKeyPath { get; set; } = @"C:\Keys\pivpn_id_rsa";

        /// <summary>
        /// Private key passphrase (optional)
        /// </summary>
        public string Passphrase { get; set; } = "";

        /// <summary>
        /// Password if UsePrivateKey = false
        /// </summary>
        public string Password { get; set; } = "";

        /// <summary>
        /// Strict host key verification
        /// </summary>
        public bool StrictHostKeyChecking { get; set; } = true;

        /// <summary>
        /// known_hosts path (Windows)
        /// </summary>
        public string KnownHostsPath { get; set; } = @"C:\Users\%USERNAME%\.ssh\known_hosts";

        /// <summary>
        /// SCP/SSH timeout in seconds
        /// </summary>
        public int TimeoutSec { get; set; } = 10;
    }
}
