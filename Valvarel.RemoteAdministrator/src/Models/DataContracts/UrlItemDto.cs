/*
 * A URL with its description. Json.NET rejects JSON that omits either property or gives it null.
 */
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrlItemDto
    {
        [JsonProperty(Required = Required.Always)]
        public string Url { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string Description { get; set; }
    }
}
