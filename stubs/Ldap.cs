// Replacement for the Novell.Directory.Ldap client library (LdapConnection and its entries,
// attributes, controls and exceptions), which no registry serves here. It holds only the members
// that GroupHelper and the controllers call, under the names they use, and hands the LDAP work
// to System.DirectoryServices.Protocols (on Linux that needs the OpenLDAP client library,
// libldap).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    /// <summary>
    /// A connection to one directory server: Connect opens it, Bind authenticates, Search reads
    /// entries with the controls set on Constraints.
    /// </summary>
    public class LdapConnection : IDisposable
    {
        public const int LdapV3 = 3;
        public const int ScopeSub = 2;

        private Sds.LdapConnection _connection;

        public bool SecureSocketLayer { get; set; }

        public bool Connected => _connection != null;

        public LdapConstraints Constraints { get; set; } = new LdapSearchConstraints();

        /// <summary>
        /// A copy of the current constraints, to be changed and set back on Constraints.
        /// </summary>
        public LdapSearchConstraints SearchConstraints => new LdapSearchConstraints(Constraints?.GetControls());

        /// <summary>
        /// Opens a TCP connection to the server; an unreachable server throws an LdapException
        /// whose message is "Connect Error".
        /// </summary>
        public void Connect(string host, int port)
        {
            Disconnect();
            try
            {
                // The protocol library connects only on the first request, so the server is
                // reached here first to fail at connect time.
                using (var tcpClient = new TcpClient())
                {
                    tcpClient.Connect(host, port);
                }
            }
            catch (SocketException e)
            {
                throw new LdapException(LdapException.ConnectErrorMessage, LdapException.ConnectError, e.Message, e);
            }

            var connection = new Sds.LdapConnection(new Sds.LdapDirectoryIdentifier(host, port, false, false));
            connection.AuthType = Sds.AuthType.Basic;
            connection.SessionOptions.ProtocolVersion = LdapV3;
            connection.SessionOptions.SecureSocketLayer = SecureSocketLayer;
            _connection = connection;
        }

        public void Bind(string dn, string passwd)
        {
            Bind(LdapV3, dn, passwd);
        }

        public void Bind(int version, string dn, string passwd)
        {
            var connection = Connection();
            connection.SessionOptions.ProtocolVersion = version;
            Run(() => connection.Bind(new NetworkCredential(dn ?? string.Empty, passwd ?? string.Empty)));
        }

        /// <summary>
        /// Runs one search with the controls of Constraints and returns its entries and the
        /// server's response controls.
        /// </summary>
        public LdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
        {
            var connection = Connection();
            var request = new Sds.SearchRequest(@base, filter, (Sds.SearchScope)scope, attrs) { TypesOnly = typesOnly };
            foreach (var control in Constraints?.GetControls() ?? Array.Empty<LdapControl>())
            {
                request.Controls.Add(new Sds.DirectoryControl(control.Id, control.GetValue(), control.Critical, true));
            }

            Sds.SearchResponse response = null;
            Run(() => response = (Sds.SearchResponse)connection.SendRequest(request));

            var entries = response.Entries.Cast<Sds.SearchResultEntry>().Select(x => new LdapEntry(x)).ToList();
            var controls = response.Controls.Select(x => new LdapControl(x.Type, x.IsCritical, x.GetValue())).ToArray();
            return new LdapSearchResults(entries, controls);
        }

        public void Disconnect()
        {
            _connection?.Dispose();
            _connection = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        private Sds.LdapConnection Connection()
        {
            return _connection ?? throw new LdapException(LdapException.ConnectErrorMessage, LdapException.ConnectError, "Not connected");
        }

        /// <summary>
        /// Turns the protocol library's errors into LdapException; a server that can't be reached
        /// is a connect error.
        /// </summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Sds.LdapException e) when (e.ErrorCode == LdapException.ServerDown)
            {
                throw new LdapException(LdapException.ConnectErrorMessage, LdapException.ConnectError, e.ServerErrorMessage ?? e.Message, e);
            }
            catch (Sds.LdapException e)
            {
                throw new LdapException(e.Message, e.ErrorCode, e.ServerErrorMessage, e);
            }
            catch (Sds.DirectoryOperationException e)
            {
                throw new LdapException(e.Message, (int)(e.Response?.ResultCode ?? Sds.ResultCode.Other), e.Response?.ErrorMessage, e);
            }
        }
    }

    /// <summary>
    /// The entries of one search, read one at a time, and the response controls the server sent.
    /// </summary>
    public class LdapSearchResults
    {
        private readonly Queue<LdapEntry> _entries;

        internal LdapSearchResults(IEnumerable<LdapEntry> entries, LdapControl[] responseControls)
        {
            _entries = new Queue<LdapEntry>(entries);
            ResponseControls = responseControls;
        }

        public LdapControl[] ResponseControls { get; }

        public bool HasMore() => _entries.Count > 0;

        public LdapEntry Next()
        {
            if (_entries.Count == 0)
            {
                throw new InvalidOperationException("No more search results");
            }
            return _entries.Dequeue();
        }
    }

    public class LdapEntry
    {
        private readonly LdapAttributeSet _attributes = new LdapAttributeSet();

        internal LdapEntry(Sds.SearchResultEntry entry)
        {
            Dn = entry.DistinguishedName;
            foreach (Sds.DirectoryAttribute attribute in entry.Attributes.Values)
            {
                var values = new List<string>();
                for (var i = 0; i < attribute.Count; i++)
                {
                    var value = attribute[i];
                    values.Add(value as string ?? Encoding.UTF8.GetString((byte[])value));
                }
                _attributes[attribute.Name] = new LdapAttribute(attribute.Name, values.ToArray());
            }
        }

        public string Dn { get; }

        public LdapAttributeSet GetAttributeSet() => _attributes;
    }

    /// <summary>
    /// An entry's attributes by name; LDAP attribute names ignore case.
    /// </summary>
    public class LdapAttributeSet : Dictionary<string, LdapAttribute>
    {
        public LdapAttributeSet() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public LdapAttribute GetAttribute(string attrName)
        {
            return TryGetValue(attrName, out var attribute) ? attribute : null;
        }
    }

    public class LdapAttribute
    {
        public LdapAttribute(string attrName, string[] values)
        {
            Name = attrName;
            StringValueArray = values;
        }

        public string Name { get; }

        public string[] StringValueArray { get; }

        /// <summary>
        /// The first value, or null when the attribute has none.
        /// </summary>
        public string StringValue => StringValueArray.FirstOrDefault();

        public override string ToString() => StringValue;
    }

    public class LdapConstraints
    {
        private LdapControl[] _controls;

        public LdapConstraints(LdapControl[] controls = null)
        {
            _controls = controls;
        }

        public LdapControl[] GetControls() => _controls;

        public void SetControls(LdapControl[] controls)
        {
            _controls = controls;
        }
    }

    public class LdapSearchConstraints : LdapConstraints
    {
        public LdapSearchConstraints(LdapControl[] controls = null) : base(controls)
        {
        }
    }

    /// <summary>
    /// A request or response control: its OID, whether it is critical, and its BER-encoded value.
    /// </summary>
    public class LdapControl
    {
        private readonly byte[] _value;

        public LdapControl(string oid, bool critical, byte[] values)
        {
            Id = oid;
            Critical = critical;
            _value = values;
        }

        public string Id { get; }

        public bool Critical { get; }

        public byte[] GetValue() => _value;
    }

    public class LdapException : Exception
    {
        internal const int ServerDown = 81;
        internal const int ConnectError = 91;
        internal const string ConnectErrorMessage = "Connect Error";

        public LdapException(string message, int resultCode, string ldapErrorMessage, Exception innerException = null)
            : base(message, innerException)
        {
            ResultCode = resultCode;
            LdapErrorMessage = ldapErrorMessage;
        }

        public int ResultCode { get; }

        /// <summary>
        /// The error text the server (or the connection) gave.
        /// </summary>
        public string LdapErrorMessage { get; }
    }
}

namespace Novell.Directory.Ldap.Controls
{
    /// <summary>
    /// One sort key: "[-]attribute[:matchingRule]", a leading '-' sorting in reverse.
    /// </summary>
    public class LdapSortKey
    {
        public LdapSortKey(string keyDescription)
        {
            Reverse = keyDescription.StartsWith('-');
            var key = Reverse ? keyDescription.Substring(1) : keyDescription;
            var colon = key.IndexOf(':');
            Key = colon < 0 ? key : key.Substring(0, colon);
            MatchRule = colon < 0 ? null : key.Substring(colon + 1);
        }

        public string Key { get; }

        public string MatchRule { get; }

        public bool Reverse { get; }
    }

    /// <summary>
    /// Server-side sort request (RFC 2891).
    /// </summary>
    public class LdapSortControl : LdapControl
    {
        public LdapSortControl(LdapSortKey[] keys, bool critical)
            : base("1.2.840.113556.1.4.473", critical,
                new Sds.SortRequestControl(keys.Select(x => new Sds.SortKey(x.Key, x.MatchRule, x.Reverse)).ToArray()).GetValue())
        {
        }
    }

    /// <summary>
    /// Virtual list view request by offset: the entry at startIndex (1-based) with beforeCount
    /// entries before it and afterCount after it; contentCount is the client's estimate of the
    /// list size (0 when unknown).
    /// </summary>
    public class LdapVirtualListControl : LdapControl
    {
        public LdapVirtualListControl(int startIndex, int beforeCount, int afterCount, int contentCount)
            : base("2.16.840.1.113730.3.4.9", true,
                new Sds.VlvRequestControl(beforeCount, afterCount, startIndex) { EstimateCount = contentCount }.GetValue())
        {
        }
    }

    /// <summary>
    /// The server's virtual list view answer: the target's position, the list size and a result
    /// code, read from the control's BER value.
    /// </summary>
    public class LdapVirtualListResponse : LdapControl
    {
        public LdapVirtualListResponse(string oid, bool critical, byte[] values)
            : base(oid, critical, values)
        {
            object[] decoded;
            try
            {
                decoded = Sds.BerConverter.Decode("{iieO}", values);
            }
            catch (Sds.BerConversionException)
            {
                // The context id is optional.
                decoded = Sds.BerConverter.Decode("{iie}", values);
            }
            FirstPosition = (int)decoded[0];
            ContentCount = (int)decoded[1];
            ResultCode = (int)decoded[2];
        }

        public int FirstPosition { get; }

        public int ContentCount { get; }

        public int ResultCode { get; }
    }
}
