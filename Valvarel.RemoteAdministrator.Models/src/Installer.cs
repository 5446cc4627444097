/*
 * Describes one installer build by version, agent type, language, architecture, operating system
 * flags and .NET version, optionally tied to a license; each new instance gets a fresh Id and a
 * UTC creation time.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class Installer
{
    public Installer()
    {
        Id = Guid.NewGuid();

        CreationTime = DateTime.UtcNow;
    }

    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string Version { get; set; }

    public AgentType AgentType { get; set; }

    public Language Language { get; set; }

    public DeviceArchitecture Architecture { get; set; }

    public ValvarelOperatingSystemFlag ValvarelOperatingSystem { get; set; }

    public Guid? LicenseId { get; set; }
    public string DotnetVersion { get; set; }
}
