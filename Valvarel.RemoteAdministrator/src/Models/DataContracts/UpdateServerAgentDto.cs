/*
 * Describes an agent known to an update server: its id, type and host address, its antivirus
 * engine version and four database version strings, a device id, and its operating system,
 * architecture and language.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateServerAgentDto
    {
        public Guid Id { get; set; }
        public AgentType Type { get; set; }
        public string HostAddress { get; set; }
        /// <summary>
        /// These versions are kept as strings, not as the long values used for update versions.
        /// </summary>
        public string AntivirusEngineVersion { get; set; }
        public string GmsDatabaseVersion { get; set; }
        public string GbsDatabaseVersion { get; set; }
        public string PesDatabaseVersion { get; set; }
        public string UasDatabaseVersion { get; set; }
        public string DeviceUniqueId { get; set; }
        public ValvarelOperatingSystem OperatingSystem { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        public Language Language { get; set; }
    }
}
