/*
 * Newtonsoft's Required.Always makes deserialization throw when either property is missing or
 * null.
 */
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WindowsProcessItemDto
{
    [JsonProperty(Required = Required.Always)]
    public string WindowsProcess { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string Description { get; set; }
}
