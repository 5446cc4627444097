/*
 * Models the remote and agent appsettings files, which carry only URLs, logging and an optional
 * Kestrel HTTPS section, so CertificatesHelper can read them, switch them between http and https,
 * and rewrite them. Kestrel is omitted from output when null; FrontendUrl is not, so a null value
 * is written as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Common.Core
{
    public class AppSettingsRemoteAndAgentObjects
    {
        public AppSettingsRemoteAndAgentObjects()
        {
            Valvarel = new ValvarelUrlObject();
            Logging = new Logging();
        }

        public ValvarelUrlObject Valvarel { get; set; }
        public Logging Logging { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Kestrel Kestrel { get; set; }
    }

    public class ValvarelUrlObject
    {
        public ValvarelUrlObject()
        {
        }

        public List<string> Urls { get; set; }
        public List<string> AgentUrls { get; set; }
        public string FrontendUrl { get; set; }
    }
}
