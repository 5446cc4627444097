/*
 * Describes a Linux process item whose two fields Json.NET requires to be present and non-null,
 * failing deserialization otherwise.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LinuxProcessItemDto
{
    [JsonProperty(Required = Required.Always)] public string LinuxProcess { get; set; }

    [JsonProperty(Required = Required.Always)] public string Description { get; set; }
}
