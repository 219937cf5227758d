/*
 * Bundles a profile with its LDAP, SSH and server settings and a version number; the SMTP block
 * travels as a JSON string, which Json.NET omits from the output when it is null.
 */
using Newtonsoft.Json;

namespace PIVPN.WindowsManager.Models
{
    public class ExportPackage
    {
        public int Version { get; set; }

        public Profile Profile { get; set; }
        public LdapConfig Ldap { get; set; }   // BindPassword = null
        public SshSettings Ssh { get; set; }
        public ServerSettings Server { get; set; }

        // Serialized string of SmtpSettings WITHOUT Password
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SmtpJson { get; set; }
    }
}
