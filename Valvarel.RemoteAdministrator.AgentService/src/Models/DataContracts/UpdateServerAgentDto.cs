/*
 * Reports an agent's identity, host, engine and database versions, and platform to an update
 * server. All version values travel as strings. Operating system and architecture use single-value
 * enums here, not the flag enums used by update requests.
 */
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class UpdateServerAgentDto
{
    public Guid Id { get; set; }

    public AgentType Type { get; set; }

    public string HostAddress { get; set; }

    public string AntivirusEngineVersion { get; set; }

    public string GmsDatabaseVersion { get; set; }

    public string GbsDatabaseVersion { get; set; }

    public string PesDatabaseVersion { get; set; }

    public string UasDatabaseVersion { get; set; }

    public string DeviceUniqueId { get; set; }

    public ValvarelOperatingSystem OperatingSystem { get; set; }

    public DeviceArchitecture Architecture { get; set; }

    public string Language { get; set; }
}
