/*
 * Request body for an update check: the license key and device id, the operating system, update
 * channel, architecture, agent type and language, a Products integer, and one long version number
 * each for Api, Gms, Gbs, Pes and Uas.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class CheckUpdateDto
{
    public string LicenseKey { get; set; }

    public string DeviceUniqueId { get; set; }

    public ValvarelOperatingSystem OperatingSystem { get; set; }

    public UpdateChannel UpdateChannel { get; set; }

    public DeviceArchitecture Architecture { get; set; }

    public AgentType AppType { get; set; }
    public string Language { get; set; }

    public long ApiVersion { get; set; }

    public long GmsVersion { get; set; }

    public long GbsVersion { get; set; }

    public long PesVersion { get; set; }

    public long UasVersion { get; set; }

    public int Products { get; set; }
}
