/*
 * Describes one indicator of compromise as read by Newtonsoft.Json. IoCType must appear with a
 * value. Every other property must appear in the JSON but may be null.
 */
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class IoCItemDto
    {
        [JsonProperty(Required = Required.AllowNull)]
        public string Description { get; set; }

        /// <summary>
        /// Required.Always makes deserialization throw when IoCType is missing or null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public IoCType IoCType { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Fingerprint { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public long Size { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Url { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Process { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string FilePath { get; set; }
    }
}
