using System;
using System.Collections.Generic;

namespace PIVPN.WindowsManager.Models
{
    /// <summary>
    /// One LDAP entry classified by LdapService as either a user or a group.
    /// </summary>
    public sealed class AdPrincipalInfo
    {
        public AdObjectType Type { get; set; }
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
        public string Dn { get; set; }

        // Lists of group memberships and group members
        public List<string> MemberOf { get; set; } = new List<string>(); // for users: groups it belongs to (memberOf)
        public List<string> Members  { get; set; } = new List<string>(); // for groups: list of members (member)
    }
}
