 /*
  * Mirrors the main appsettings JSON as Newtonsoft.Json-serializable classes, so a whole settings
  * file can be read into one AppSettingsObjects tree, edited and written back. The constructors
  * fill every nested section except Kestrel, so a new tree serializes with all sections present.
  * Kestrel stays null and, through NullValueHandling.Ignore, is left out of the JSON.
  * CertificatesHelper turns HTTPS on by filling Kestrel.Endpoints.Https and off by setting Kestrel
  * back to null.
  */
 using System.Collections.Generic;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Common.Core
{
    /// <summary>
    /// Root object; with Newtonsoft's default naming its property names are the top-level JSON
    /// keys, so renaming a property changes the key written to the file.
    /// </summary>
    public class AppSettingsObjects
    {
        public AppSettingsObjects()
        {
            Valvarel = new Valvarel();
            ConnectionStrings = new ConnectionStrings();
            Logging = new Logging();
        }

        public Valvarel Valvarel { get; set; }
        public ConnectionStrings ConnectionStrings { get; set; }
        public Logging Logging { get; set; }
        /// <summary>
        /// Null unless HTTPS is configured; when null, the whole Kestrel section is dropped from
        /// the written file rather than written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Kestrel Kestrel { get; set; }
    }

    /// <summary>
    /// The initialisers below apply when a file lacks the key, and a fresh object writes them out
    /// as they are.
    /// </summary>
    public class Valvarel
    {
        public Valvarel()
        {
            UserAuthentication = new UserAuthentication();
        }

        /// <summary>
        /// Numeric settings are held as text, e.g. "10", so they round-trip as written rather than
        /// being parsed here.
        /// </summary>
        public string ScheduledTaskTimeout { get; set; } = "10";
        public string PatchManagementUrl { get; set; } = "https://patch.updates.example/";
        public string AgentMaxClockSkew { get; set; } = "15";
        public string RemoteCheckRequestTimeInterval { get; set; } = "5";
        public string RemoteSyncTimeInterval { get; set; } = "20";
        public string UpdateChannel { get; set; } = "release";
        /// <summary>
        /// Kept as the string "1" here, while ValvarelServiceOptions reads the same key as the
        /// DatabaseType enum.
        /// </summary>
        public string DatabaseType { get; set; } = "1";
        public UserAuthentication UserAuthentication { get; set; }
        /// <summary>
        /// Hex text; ValvarelServiceOptions.SecretKeyBytes decodes the same key with
        /// HexHelper.ToBytes, so it must hold only hex digits.
        /// </summary>
        public string SecretKey { get; set; }
        /// <summary>
        /// Left null by the constructor; CertificatesHelper.UpdateAppSettings enumerates this list
        /// and AgentUrls, so both must be present in the file before that method runs.
        /// </summary>
        public List<string> Urls { get; set; }
        public List<string> AgentUrls { get; set; }
        public string ProxyUrl { get; set; }
        public string AgentServiceProxyUrl { get; set; }
        public string RedisHostAndPort { get; set; }
        public bool SeedDemoData { get; set; }
        /// <summary>
        /// The other ValvarelServiceOptions keys, so that rewriting the file keeps them; an
        /// absent key stays absent, and its reader's default applies.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FrontendUrl { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UpdateUrl { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public LBProxy LBProxy { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RequestLimit { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RequestLimitSeconds { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ApiRequestLimit { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ApiRequestLimitSeconds { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MaxRequestBodySize { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MultipartBodyLengthLimit { get; set; }
    }

    public class UserAuthentication
    {
        public UserAuthentication()
        {
        }

        public string Issuer { get; set; }
        public string Audience { get; set; }
        public string IssuerSigningKey { get; set; }
        public string CookieName { get; set; }
    }

    public class ConnectionStrings
    {
        public ConnectionStrings()
        {
        }

        public string DefaultConnection { get; set; }
    }

    public class Logging
    {
        public Logging()
        {
            LogLevel = new LogLevel();
        }

        public LogLevel LogLevel { get; set; }
        public bool IncludeScopes { get; set; }
    }

    public class LogLevel
    {
        public LogLevel()
        {
        }

        public string Default { get; set; }
        public string System { get; set; }
        public string Microsoft { get; set; }
    }

    /// <summary>
    /// Only the HTTPS endpoint is modelled; the constructor builds Endpoints and Https but leaves
    /// Certificate null, which CertificatesHelper reads as HTTPS being off.
    /// </summary>
    public class Kestrel
    {
        public Kestrel()
        {
            Endpoints = new EndpointsProperty();
        }

        public EndpointsProperty Endpoints { get; set; }
    }

    public class EndpointsProperty
    {
        public EndpointsProperty()
        {
            Https = new HttpsProperty();
        }

        public HttpsProperty Https { get; set; }
    }

    public class HttpsProperty
    {
        public HttpsProperty()
        {
        }

        /// <summary>
        /// A public field rather than a property; Newtonsoft.Json still reads and writes it as the
        /// Url key.
        /// </summary>
        public string? Url = null;
        public CertificateProperty Certificate { get; set; }
    }

    public class CertificateProperty
    {
        public CertificateProperty()
        {
        }

        public string Path { get; set; }
        /// <summary>
        /// CertificatesHelper stores the decrypted password here, so the file holds it as plain
        /// text.
        /// </summary>
        public string Password { get; set; }
    }
}
