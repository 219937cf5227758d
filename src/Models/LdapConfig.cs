namespace PIVPN.WindowsManager.Models
{
    [System.Serializable]
    public sealed class LdapConfig
    {
        public string Url { get; set; }          // ldap(s)://host
        public string BaseDn { get; set; }       // search root
        public string BindDn { get; set; }       // UPN/DN for login
        /// <summary>
        /// ProfileManager.SaveLdap clears this before writing and keeps only BindPwdEnc.
        /// </summary>
        public string BindPassword { get; set; } // for testing; not saved to ProfileData/Current
        public string Filter { get; set; }       // LDAP filter (users/groups)
        /// <summary>
        /// SaveLdap overwrites this from the URL scheme; LdapService reads only the scheme.
        /// </summary>
        public bool UseSsl { get; set; }         // default true
        public int TimeoutSec { get; set; }      // query timeout
        public string DomainName { get; set; }   // optional, for remote group names

        // Alias and helpful fields for the wizard
        public string BindPwdEnc { get; set; }   // encrypted BindPassword
        /// <summary>
        /// Used only when Filter is empty on load.
        /// </summary>
        public string TestFilter { get; set; }   // if present, can mirror Filter

        public LdapConfig() 
        {
            Url = string.Empty;
            BaseDn = string.Empty;
            BindDn = string.Empty;
            BindPassword = string.Empty;
            // Default matches AD users only; LdapService itself falls back to (objectClass=*) when
            // the filter is blank.
            Filter = "(&(objectCategory=person)(objectClass=user))";
            UseSsl = true;
            TimeoutSec = 15;
            DomainName = string.Empty;

            BindPwdEnc = null;
            TestFilter = null;
        }
    }
}
