/*
 * Talks to an LDAP directory through System.DirectoryServices.Protocols, both to check credentials
 * and to run a search that sorts matching entries into users and groups. Both public methods pass
 * the URL through NormalizeLdapUri, choose the port from the scheme when the URL gives none, open
 * a version 3 connection with simple (Basic) authentication and no referral chasing, and bind
 * before anything else. TestAndQuery then pages through results 500 at a time, falls back to one
 * unpaged search when the server refuses the paging control, and builds an AdPrincipalInfo for
 * each entry it classifies. No state is kept between calls.
 */
namespace PIVPN.WindowsManager.Services
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.Protocols;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using PIVPN.WindowsManager.Models;

    /// <summary>
    /// LDAP lightweight service:
    /// - QuickBind: verify bind credentials.
    /// - TestAndQuery: perform search (test/query) and return users and groups.
    /// </summary>
    public sealed class LdapService
    {
        // Normalize LDAP URL (missing scheme, etc.)
        private Uri NormalizeLdapUri(string url)
        {
            // Blank input fails here with an ArgumentException before any parsing is tried.
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("LDAP URL missing.", nameof(url));

            var cleaned = url.Trim();

            // If there's no scheme, assume ldap://
            if (!cleaned.Contains("://"))
                cleaned = "ldap://" + cleaned;

            // Parse URI
            try
            {
                return new Uri(cleaned);
            }
            catch (UriFormatException ex)
            {
                // The message quotes the text as entered, not the prefixed form, and keeps the
                // parse error as the inner exception.
                throw new ArgumentException($"Invalid LDAP URL: {url}", ex);
            }
        }

        /// <summary>
        /// Performs a quick LDAP bind to verify connectivity and credentials.
        /// Throws an exception if it fails.
        /// </summary>
        public void QuickBind(string url, string bindDn, string pwd)
        {
            var uri = NormalizeLdapUri(url);

            int port = uri.Port;
            if (port <= 0)
            {
                // sensible default
                if (uri.Scheme.Equals("ldaps", StringComparison.OrdinalIgnoreCase))
                    port = 636;
                else
                    port = 389;
            }

            // LdapDirectoryIdentifier(server, port, fullyQualifiedDn, connectionless)
            var ident = new LdapDirectoryIdentifier(uri.Host, port, false, false);
            // The connection is disposed as the method leaves, whether the bind succeeded or
            // threw, so nothing stays open after the check.
            using (var conn = new LdapConnection(ident))
            {
                conn.SessionOptions.ProtocolVersion = 3;
                conn.SessionOptions.SecureSocketLayer = uri.Scheme.Equals("ldaps", StringComparison.OrdinalIgnoreCase);
                conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                // Basic means an LDAP simple bind with the DN or UPN and password as given; Bind
                // throws when the server rejects them or cannot be reached, and that exception is
                // how a failed check reaches the caller.
                conn.AuthType = AuthType.Basic;
                conn.Timeout = TimeSpan.FromSeconds(15);

                // A proper credential; do not use (null, pwd) in Bind.
                conn.Bind(new NetworkCredential(bindDn, pwd));
                // If we get here without exceptions → bind OK.
            }
        }

        /// <summary>
        /// Connects to LDAP, runs the given filter (e.g., (objectClass=person)),
        /// and separates results into users and groups (by objectClass/objectCategory).
        /// </summary>
        public Tuple<List<AdPrincipalInfo>, List<AdPrincipalInfo>> TestAndQuery(
            string url, string bindDn, string bindPwd, string baseDn, string filter)
        {
            // Only the base DN and bind DN are required; the password is passed to Bind as it is.
            if (string.IsNullOrWhiteSpace(baseDn))
                throw new ArgumentException("baseDn is required.", nameof(baseDn));
            if (string.IsNullOrWhiteSpace(bindDn))
                throw new ArgumentException("bindDn is required.", nameof(bindDn));

            var uri = NormalizeLdapUri(url);

            int port = uri.Port;
            if (port <= 0)
                port = uri.Scheme.Equals("ldaps", StringComparison.OrdinalIgnoreCase) ? 636 : 389;

            var ident = new LdapDirectoryIdentifier(uri.Host, port, false, false);

            // A null or blank filter becomes (objectClass=*), which matches every entry under the
            // base DN; entries still have to pass the user/group test below.
            var finalFilter = (filter ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(finalFilter))
                finalFilter = "(objectClass=*)"; // safe default

            // Both lists collect results across all pages.
            var users = new List<AdPrincipalInfo>();
            var groups = new List<AdPrincipalInfo>();

            using (var conn = new LdapConnection(ident))
            {
                conn.SessionOptions.ProtocolVersion = 3;
                conn.SessionOptions.SecureSocketLayer = uri.Scheme.Equals("ldaps", StringComparison.OrdinalIgnoreCase);
                conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                conn.AuthType = AuthType.Basic;
                // Each search request may take 30 seconds, twice the limit of QuickBind.
                conn.Timeout = TimeSpan.FromSeconds(30);

                // BIND
                conn.Bind(new NetworkCredential(bindDn, bindPwd));

                // Only these attributes are fetched: objectClass and objectCategory decide the
                // classification, and the rest fill AdPrincipalInfo.
                var attributes = new[] {
                "distinguishedName", "sAMAccountName", "cn", "displayName",
                "objectClass", "objectCategory", "memberOf", "member"
            };

                // ---------- Paging loop (if supported) ----------
                byte[] cookie = null;
                // A null cookie asks for the first page; a non-empty cookie returned by the server
                // asks for the next one.
                bool useControls = true; // if server doesn't support it, we'll disable it

                // Each pass sends one request and handles one page. Example: 1200 matching entries
                // arrive as 500, 500 and 200, and the third response carries an empty cookie,
                // which ends the loop.
                do
                {
                    // A new request is built on every pass; subtree scope returns entries at any
                    // depth under the base DN.
                    var req = new SearchRequest(baseDn, finalFilter, SearchScope.Subtree, attributes);

                    if (useControls)
                    {
                        // Page size 500
                        var pageControl = new PageResultRequestControl(500)
                        {
                            IsCritical = false,
                            Cookie = cookie
                        };
                        // Non-critical marks paging as optional, so a server without support may
                        // ignore it and answer in full; the catch below handles servers that
                        // refuse the control anyway.
                        req.Controls.Add(pageControl);
                    }

                    SearchResponse resp;

                    try
                    {
                        resp = (SearchResponse)conn.SendRequest(req);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // If the server rejects unknown controls (LdapErr 12 on Synology)
                        var msg = (ex.Message ?? string.Empty) + " " + (ex.Response != null ? ex.Response.ErrorMessage : string.Empty);
                        // The check works on text: the exception message and the server's error
                        // message are joined and searched, ignoring case, for "control" or
                        // "UnsupportedCriticalExtension".
                        if (msg.IndexOf("control", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            msg.IndexOf("UnsupportedCriticalExtension", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Retry without paging (legacy behavior)
                            useControls = false;
                            // The same request is sent again without controls; useControls stays
                            // false, so this is the last pass, and an error on this retry leaves
                            // the method unwrapped.
                            req.Controls.Clear();

                            resp = (SearchResponse)conn.SendRequest(req);
                            cookie = null; // no pagination
                        }
                        else
                        {
                            // Any other directory error is rethrown with host, port and base DN in
                            // the message; exceptions of other types pass through unwrapped.
                            throw new Exception($"LDAP error during query on {uri.Host}:{port} / {baseDn}: {msg}", ex);
                        }
                    }

                    foreach (SearchResultEntry entry in resp.Entries)
                    {
                        // The two flags are set independently, and an entry carrying both is filed
                        // as a group.
                        bool isGroup = false;
                        bool isUser = false;

                        // objectClass check (may be multiple values)
                        if (entry.Attributes.Contains("objectClass"))
                        {
                            // objectClass is multi-valued, and an AD user carries person,
                            // organizationalPerson and user together, so every value is scanned.
                            // Enumerating an attribute yields raw bytes; GetValues gives the text.
                            foreach (var val in entry.Attributes["objectClass"].GetValues(typeof(string)))
                            {
                                var str = val.ToString().ToLowerInvariant().Trim();
                                if (str == "group") isGroup = true;
                                if (str == "user") isUser = true;
                            }
                        }

                        // objectCategory check (if objectClass is missing)
                        if (!isGroup && !isUser && entry.Attributes.Contains("objectCategory"))
                        {
                            // Only the first objectCategory value is read; in Active Directory it
                            // is a schema DN such as CN=Person,CN=Schema,..., which lower-cases to
                            // contain "cn=person".
                            var cat = (entry.Attributes["objectCategory"][0]?.ToString() ?? string.Empty).ToLowerInvariant();
                            if (cat.Contains("cn=group")) isGroup = true;
                            if (cat.Contains("cn=person")) isUser = true;
                        }

                        // Entries that are neither, such as organizational units, are dropped.
                        if (isGroup || isUser)
                        {
                            // A missing distinguishedName or sAMAccountName becomes an empty
                            // string rather than null, and only the first value of each is used.
                            string dn = entry.Attributes.Contains("distinguishedName") ? entry.Attributes["distinguishedName"][0].ToString() : string.Empty;
                            string sam = entry.Attributes.Contains("sAMAccountName") ? entry.Attributes["sAMAccountName"][0].ToString() : string.Empty;

                            // The display name falls back from displayName to cn to
                            // sAMAccountName; a group with cn "VPN Users" and no displayName shows
                            // as "VPN Users".
                            string disp =
                                entry.Attributes.Contains("displayName") ? entry.Attributes["displayName"][0].ToString() :
                                entry.Attributes.Contains("cn") ? entry.Attributes["cn"][0].ToString() : sam;

                            // Both lists are always created, so an entry without memberOf or
                            // member carries an empty list rather than null; values are DN strings
                            // with nulls skipped.
                            var memberOf = new List<string>();
                            if (entry.Attributes.Contains("memberOf"))
                            {
                                foreach (var mo in entry.Attributes["memberOf"].GetValues(typeof(string)))
                                    if (mo != null) memberOf.Add(mo.ToString());
                            }

                            var members = new List<string>();
                            if (entry.Attributes.Contains("member"))
                            {
                                foreach (var mm in entry.Attributes["member"].GetValues(typeof(string)))
                                    if (mm != null) members.Add(mm.ToString());
                            }

                            var info = new AdPrincipalInfo
                            {
                                Type = isGroup ? AdObjectType.Group : AdObjectType.User,
                                Dn = dn,
                                SamAccountName = sam,
                                DisplayName = disp,
                                MemberOf = memberOf,
                                Members = members
                            };

                            // Entries reach the result lists in the order the server returns them,
                            // page after page.
                            if (info.Type == AdObjectType.Group) groups.Add(info);
                            else users.Add(info);
                        }
                    }

                    // ---------- Pagination control (if applicable) ----------
                    cookie = null; // reset
                    // The cookie is cleared first, so an unpaged pass or a response without a
                    // paging control ends the loop.
                    if (useControls && resp.Controls != null)
                    {
                        foreach (DirectoryControl c in resp.Controls)
                        {
                            // Only the first paging response control counts; its cookie marks the
                            // server's position for the next page.
                            var pageResp = c as PageResultResponseControl;
                            if (pageResp != null)
                            {
                                cookie = pageResp.Cookie;
                                break;
                            }
                        }
                    }

                } while (useControls && cookie != null && cookie.Length > 0);
            }

            // Item1 holds the users and Item2 the groups; either may be empty, but neither is ever
            // null.
            return new Tuple<List<AdPrincipalInfo>, List<AdPrincipalInfo>>(users, groups);
        }
    }
}
