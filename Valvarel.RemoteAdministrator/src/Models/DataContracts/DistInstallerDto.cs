/*
 * Gathers what an agent installer needs into one flat object: operating system, domain, device
 * name, server credentials, agent type and language. The copying constructor reads a
 * LansaRaInstallerDto. It derives the operating system and the domain name and copies the
 * remaining values directly. The parameterless constructor leaves every property at its default.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DistInstallerDto
    {
        public DistInstallerDto()
        {
        }

        /// <summary>
        /// Flattens an installer request into the fields the installer needs. Device and
        /// ValvarelServer must be non-null or this throws.
        /// </summary>
        public DistInstallerDto(LansaRaInstallerDto lansaraInstallerDto)
        {
            // The operating system value is derived from both the platform type and the platform
            // version, not copied from a single field.
            ValvarelOperatingSystem = Diagnostics.PlatformInfo.GetOperatingSystem(lansaraInstallerDto.Device.PlatformType, lansaraInstallerDto.Device.PlatformVersion);
            // A device without a group gives an empty distinguished name, so the domain lookup is
            // passed an empty string instead of null.
            string groupDisGuishedName = lansaraInstallerDto.Device.Group?.DistinguishedName ?? string.Empty;
            DomainName = groupDisGuishedName.GetDomainNameFromDistinGuishedName();
            DeviceName= lansaraInstallerDto.Device.Name;
            UserName = lansaraInstallerDto.ValvarelServer.UserName;
            Password = lansaraInstallerDto.ValvarelServer.Password;
            AgentType = lansaraInstallerDto.AgentType;
            Language = lansaraInstallerDto.Language;
        }
        public ValvarelOperatingSystem ValvarelOperatingSystem { get; set; }
        public string DomainName { get; set; }
        public string DeviceName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public AgentType AgentType { get; set; }
        public Language Language { get; set; }
    }
}
