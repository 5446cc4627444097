/*
 * Describes a file by description, fingerprint and size; Json.NET rejects input that lacks any of
 * the three or gives null for either string.
 */
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class FileItemDto
    {
        [JsonProperty(Required = Required.Always)]
        public string Description { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Fingerprint { get; set; }
        
        [JsonProperty(Required = Required.Always)]
        public long Size{ get; set; }
    }
}
