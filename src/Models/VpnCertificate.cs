namespace PIVPN.WindowsManager.Models
{
    public class VpnCertificate
    {
        // Match backend names (what outputs JSON)
        public string status { get; set; }    // Valid / Revoked
        public string name { get; set; }      // client_name
        public string expiration { get; set; } // yyyy-MM-dd
    }
}
