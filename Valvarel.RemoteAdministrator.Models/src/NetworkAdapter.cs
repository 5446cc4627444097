/*
 * Persisted network adapter owned by an optional Device. It is built either blank with a fresh Id
 * or copied field by field from a NetworkAdapterDto.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Valvarel.RemoteAdministrator.Models;

public class NetworkAdapter : IEntity
{
    public NetworkAdapter()
    {
        Id = Guid.NewGuid();
    }

    public NetworkAdapter(Valvarel.RemoteAdministrator.Models.DataContracts.NetworkAdapterDto source, Device device)
    {
        // An empty DTO id is replaced with a new Guid; any other id is kept as it is.
        Id = source.Id == Guid.Empty ? Guid.NewGuid() : source.Id;
        Name = source.Name;
        Mac = source.Mac;
        IPv4Address = source.IPv4Address;
        IPv4SubnetMask = source.IPv4SubnetMask;
        IPv4Subnet = source.IPv4Subnet;
        IPv6Address = source.IPv6Address;
        IPv6SubnetMask = source.IPv6SubnetMask;
        IPv6Subnet = source.IPv6Subnet;
        // With a null device, both DeviceId and Device stay null and the adapter is left
        // unattached.
        if (device != null)
        {
            DeviceId = device.Id;
            Device = device;
        }
    }

    /// <summary>
    /// The database does not generate this key, which is why both constructors make sure the Id is
    /// non-empty.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public Guid Id { get; set; }

    public Guid? DeviceId { get; set; }

    public Device Device { get; set; }

    public string Name { get; set; }

    public string Mac { get; set; }

    public string IPv4Address { get; set; }

    public string IPv4SubnetMask { get; set; }

    public string IPv4Subnet { get; set; }

    public string IPv6Address { get; set; }

    public string IPv6SubnetMask { get; set; }

    public string IPv6Subnet { get; set; }
}
