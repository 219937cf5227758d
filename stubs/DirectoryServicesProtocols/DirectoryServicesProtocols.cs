// Stand-in for System.DirectoryServices.Protocols, compiled instead of the framework assembly when
// the project is not built on Windows: Mono's copy of that assembly throws NotImplementedException
// in every member. It holds only the members that LdapService and AdObjectPickerForm call and hands
// the work on to Mono's own LDAP client, Novell.Directory.Ldap.
// Kerberos and NTLM can't be had here: AuthType.Negotiate binds simply with the same credential,
// and, as Windows does, takes it only with an account name (user, user@domain, DOMAIN\user), not a DN.
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Novell.Directory.Ldap.Asn1;
using Nov = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Anonymous, Basic, Negotiate, Ntlm, Digest, Sicily, Dpa, Msn, External, Kerberos }

    public enum SearchScope { Base, OneLevel, Subtree }

    [Flags]
    public enum ReferralChasingOptions { None = 0, Subordinate = 0x20, External = 0x40, All = Subordinate | External }

    public class LdapDirectoryIdentifier
    {
        /// <summary>As with the Windows client, a server "host:port" connects to that port.</summary>
        public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
        {
            var colon = (server ?? string.Empty).LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out var port))
            {
                Host = server.Substring(0, colon);
                PortNumber = port;
            }
            else
            {
                Host = server;
                PortNumber = portNumber;
            }
        }

        public string Host { get; }
        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public bool SecureSocketLayer { get; set; }
        public ReferralChasingOptions ReferralChasing { get; set; } = ReferralChasingOptions.All;
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Thrown when the server can't be reached or refuses a bind.</summary>
    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message, string serverErrorMessage, Exception inner)
            : base(message, inner)
        {
            ErrorCode = errorCode;
            ServerErrorMessage = serverErrorMessage;
        }

        public int ErrorCode { get; }
        public string ServerErrorMessage { get; }
    }

    /// <summary>Thrown when the server answers a request with an error.</summary>
    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(DirectoryResponse response, string message, Exception inner)
            : base(message, inner)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    public class DirectoryResponse
    {
        public string ErrorMessage { get; internal set; }
        public DirectoryControl[] Controls { get; internal set; } = new DirectoryControl[0];
    }

    public class DirectoryControlCollection : Collection<DirectoryControl> { }

    public class DirectoryControl
    {
        private readonly byte[] _value;

        /// <summary>
        /// The serverSide argument is dropped in this stub, unlike the framework, which keeps it in
        /// a ServerSide property.
        /// </summary>
        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            Type = type;
            _value = value;
            IsCritical = isCritical;
        }

        public string Type { get; }
        public bool IsCritical { get; set; }

        public virtual byte[] GetValue() => _value;
    }

    /// <summary>Simple paged results control (RFC 2696): SEQUENCE { size INTEGER, cookie OCTET STRING }.</summary>
    public class PageResultRequestControl : DirectoryControl
    {
        internal const string Oid = "1.2.840.113556.1.4.319";

        public PageResultRequestControl(int pageSize) : base(Oid, null, true, true)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }
        public byte[] Cookie { get; set; }

        public override byte[] GetValue()
        {
            var seq = new Asn1Sequence(2);
            seq.add(new Asn1Integer(PageSize));
            seq.add(new Asn1OctetString(Ldap.Signed(Cookie ?? new byte[0])));
            return Ldap.Unsigned(seq.getEncoding(new LBEREncoder()));
        }
    }

    public class PageResultResponseControl : DirectoryControl
    {
        internal PageResultResponseControl(byte[] value, bool isCritical)
            : base(PageResultRequestControl.Oid, value, isCritical, true)
        {
            var seq = (Asn1Sequence)new LBERDecoder().decode(Ldap.Signed(value));
            TotalCount = ((Asn1Integer)seq.get_Renamed(0)).intValue();
            Cookie = Ldap.Unsigned(((Asn1OctetString)seq.get_Renamed(1)).byteValue());
        }

        public byte[] Cookie { get; }
        public int TotalCount { get; }
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }

        public string DistinguishedName { get; set; }
        public string Filter { get; set; }
        public SearchScope Scope { get; set; }
        public string[] Attributes { get; }
    }

    public class SearchResponse : DirectoryResponse
    {
        public SearchResultEntryCollection Entries { get; } = new SearchResultEntryCollection();
    }

    public class SearchResultEntryCollection : Collection<SearchResultEntry> { }

    public class SearchResultEntry
    {
        internal SearchResultEntry(Nov.LdapEntry entry)
        {
            DistinguishedName = entry.DN;
            foreach (Nov.LdapAttribute a in entry.getAttributeSet())
                Attributes.Add(a.Name, new DirectoryAttribute(a.ByteValueArray.Select(v => Array.ConvertAll(v, b => (byte)b)).ToArray()));
        }

        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    /// <summary>Attribute names are matched without regard to case, as LDAP does.</summary>
    public class SearchResultAttributeCollection : Collections.Generic.Dictionary<string, DirectoryAttribute>
    {
        public SearchResultAttributeCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public bool Contains(string attributeName) => ContainsKey(attributeName);
    }

    /// <summary>
    /// As in the framework, a search result keeps each value as the bytes the server sent:
    /// enumerating yields byte[], while the indexer and GetValues(typeof(string)) give strings.
    /// </summary>
    public class DirectoryAttribute : ReadOnlyCollection<object>
    {
        public DirectoryAttribute(byte[][] values) : base(values.Cast<object>().ToList()) { }

        public new object this[int index] => Encoding.UTF8.GetString((byte[])base[index]);

        public object[] GetValues(Type valuesType)
        {
            // Any type but string throws NotSupportedException in this stub, while the framework
            // also accepts typeof(byte[]) and returns the raw byte arrays.
            if (valuesType != typeof(string))
                throw new NotSupportedException("Only string values are read here.");
            return this.Select(v => Encoding.UTF8.GetString((byte[])v)).ToArray();
        }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _identifier;
        private readonly NetworkCredential _credential;
        private Nov.LdapConnection _conn;

        public LdapConnection(LdapDirectoryIdentifier identifier) : this(identifier, null, AuthType.Negotiate) { }

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            _identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
            _credential = credential;
            AuthType = authType;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();
        public AuthType AuthType { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(120);

        public void Bind() => Bind(_credential);

        public void Bind(NetworkCredential newCredential)
        {
            var user = newCredential?.UserName;
            if (!string.IsNullOrEmpty(newCredential?.Domain))
                user = newCredential.Domain + "\\" + user;
            if (AuthType == AuthType.Negotiate && (user ?? string.Empty).Contains("="))
                throw new LdapException(Nov.LdapException.INVALID_CREDENTIALS, "The supplied credential is invalid.", null, null);
            try
            {
                if (_conn == null)
                {
                    var conn = new Nov.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
                    conn.Connect(_identifier.Host, _identifier.PortNumber);
                    _conn = conn;
                }
                _conn.Bind(SessionOptions.ProtocolVersion, user, newCredential?.Password);
            }
            catch (Nov.LdapException ex)
            {
                var message = ex.ResultCode == Nov.LdapException.INVALID_CREDENTIALS
                    ? "The supplied credential is invalid."
                    : ex.Message;
                throw new LdapException(ex.ResultCode, message, ex.LdapErrorMessage, ex);
            }
        }

        /// <summary>Runs a search; binds first with the connection's credential if Bind was not called.</summary>
        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            // Any request but a search throws NotSupportedException in this stub, unlike the
            // framework, which also sends add, modify, delete, compare and extended requests.
            var search = request as SearchRequest ?? throw new NotSupportedException("Only search requests are supported.");
            if (_conn == null)
                Bind();

            var cons = new Nov.LdapSearchConstraints
            {
                MaxResults = 0,
                TimeLimit = (int)Timeout.TotalMilliseconds,
                ReferralFollowing = SessionOptions.ReferralChasing != ReferralChasingOptions.None
            };
            var controls = search.Controls
                .Select(c => new Nov.LdapControl(c.Type, c.IsCritical, Ldap.Signed(c.GetValue() ?? new byte[0])))
                .ToArray();
            if (controls.Length > 0)
                cons.setControls(controls);

            var response = new SearchResponse();
            try
            {
                var results = _conn.Search(search.DistinguishedName, (int)search.Scope, search.Filter,
                    search.Attributes, false, cons);
                while (results.hasMore())
                {
                    Nov.LdapEntry entry;
                    try
                    {
                        entry = results.next();
                    }
                    catch (Nov.LdapReferralException)
                    {
                        // A continuation reference, which Windows keeps out of Entries as well.
                        continue;
                    }
                    response.Entries.Add(new SearchResultEntry(entry));
                }

                response.Controls = (results.ResponseControls ?? new Nov.LdapControl[0])
                    .Select(c => c.ID == PageResultRequestControl.Oid
                        ? new PageResultResponseControl(Ldap.Unsigned(c.getValue()), c.Critical)
                        : new DirectoryControl(c.ID, Ldap.Unsigned(c.getValue()), c.Critical, true))
                    .ToArray();
            }
            catch (Nov.LdapException ex)
            {
                response.ErrorMessage = ex.LdapErrorMessage;
                throw new DirectoryOperationException(response, ex.Message, ex);
            }
            return response;
        }

        public void Dispose()
        {
            try
            {
                if (_conn != null && _conn.Connected)
                    _conn.Disconnect();
            }
            catch (Exception)
            {
                // Novell's reader thread can tear the socket down while Disconnect runs, which then
                // throws; the connection is closed either way, and Dispose must not throw.
            }
            _conn = null;
        }
    }

    internal static class Ldap
    {
        public static sbyte[] Signed(byte[] value) => (sbyte[])(Array)value;

        public static byte[] Unsigned(sbyte[] value) => value == null ? null : (byte[])(Array)value;
    }
}
