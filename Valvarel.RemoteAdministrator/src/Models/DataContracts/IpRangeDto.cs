/*
 * Describes an IP range by nullable numeric bounds or by a subnet string.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class IpRangeDto
{
    public long? IpFrom { get; set; }

    public long? IpTo { get; set; }

    public string Subnet { get; set; }
}
