/*
 * Options types whose keys match the Valvarel class in AppSettingsObjects, but typed for use: URL
 * lists as arrays and DatabaseType as an enum. The two byte-array properties decode their hex
 * string through HexHelper.ToBytes on every read, so nothing is cached.
 */
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Common.Core
{
    public class LBProxy
    {
        /// <summary>
        /// Defaults to an empty header name and an empty list rather than null, so code reading an
        /// LBProxy needs no null check on these members.
        /// </summary>
        public string HeaderInfo { get; set; } = string.Empty;
        public List<string> KnownIps { get; set; } = new List<string>();
    }

    public class UserAuthenticationOptions
    {
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public string IssuerSigningKey { get; set; }

        /// <summary>
        /// Decoded again on each get; a key with a non-hex character throws ArgumentException, and
        /// an odd-length key loses its last character, e.g. "abc" gives the single byte 0xAB.
        /// </summary>
        public byte[] IssuerSigningKeyBytes
        {
            get => HexHelper.ToBytes(IssuerSigningKey);
        }
        public string CookieName { get; set; }
    }

    public class ValvarelServiceOptions
    {
        public UserAuthenticationOptions UserAuthentication { get; set; }
        public string SecretKey { get; set; }
        /// <summary>
        /// Same decoding as IssuerSigningKeyBytes, e.g. "0aF3" becomes { 0x0A, 0xF3 }.
        /// </summary>
        public byte[] SecretKeyBytes
        {
            get => HexHelper.ToBytes(SecretKey);
        }
        public string[] Urls { get; set; }
        public string FrontendUrl { get; set; }
        public string[] AgentUrls { get; set; }
        public string ScheduledTaskTimeout { get; set; }
        public string RedisHostAndPort { get; set; }
        public string RemoteSyncTimeInterval { get; set; }
        public string RemoteCheckRequestTimeInterval { get; set; }
        public bool SeedDemoData { get; set; }
        public string PatchManagementUrl { get; set; }
        public string AgentMaxClockSkew { get; set; }
        public string UpdateChannel { get; set; }
        public string UpdateUrl { get; set; }
        public LBProxy LBProxy { get; set; }
        public DatabaseType DatabaseType { get; set; }
        public string RequestLimit { get; set; }
        public string RequestLimitSeconds { get; set; }
        public string ApiRequestLimit { get; set; }
        public string ApiRequestLimitSeconds { get; set; }
        public string MaxRequestBodySize { get; set; }
        public string MultipartBodyLengthLimit { get; set; }
    }
}
