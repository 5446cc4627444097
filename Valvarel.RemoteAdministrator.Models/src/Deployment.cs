/*
 * Records one deployment request: agent type, version, language, architecture, supported OS flags,
 * target host, status and an optional group. The constructor presets a new Id and a UTC creation
 * time. The class is not an ITrackableEntity, so saving keeps those values.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class Deployment
{
    public Deployment()
    {
        this.Id = Guid.NewGuid();
        this.CreationTime = DateTime.UtcNow;
    }

    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string Version { get; set; }

    public AgentType AgentType { get; set; }

    public Language Language { get; set; }

    public DeviceArchitecture Architecture { get; set; }

    public ValvarelOperatingSystemFlag ValvarelOperatingSystem { get; set; }

    public string Host { get; set; }

    public DeploymentStatus Status { get; set; }

    public Guid? GroupId { get; set; }

    public virtual Group? Group { get; set; }
}
