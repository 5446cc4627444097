/*
 * Entity for a managed device: identity, owner, group, hardware, platform, locale and memory
 * figures. It also has child collections for agents, adapters, identifiers, policies, disks,
 * applications, locations and updates. Every collection starts out empty rather than null, some in
 * the constructor and the rest through initializers. As an ITrackableEntity, its creation and
 * modification stamps are written by the context's save path. The host address is stored as a
 * nullable long, and the unmapped HostAddressIpAddress property converts between that number and
 * dotted text.
 */
namespace Valvarel.RemoteAdministrator.Models;

using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using Valvarel.RemoteAdministrator.Extensions;

public class Device : ITrackableEntity
{
    /// <summary>
    /// These three lists are created here, as the initializers create the other collections, so
    /// children can be added to a new device before saving without null checks.
    /// </summary>
    public Device()
    {
        this.Agents = new List<Agent>();
        this.NetworkAdapters = new List<NetworkAdapter>();
        this.DeviceIdentifiers = new List<DeviceIdentifier>();
    }

    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public Guid? GroupId { get; set; }

    public Group? Group { get; set; }

    public Guid? UserId { get; set; }

    public virtual User? User { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public DateTime LastSeenTime { get; set; }

    /// <summary>
    /// Holds the address as a number. Null means no address was recorded, while the text setter
    /// stores 0 for an empty string.
    /// </summary>
    public long? HostAddress { get; set; }

    public string? OldHostAddress { get; set; }

    public string? UniqueId { get; set; }

    public string? DeviceToken { get; set; }

    public ICollection<Agent> Agents { get; set; }

    public string? Nickname { get; set; }

    public string? Manufacturer { get; set; }

    public string? Model { get; set; }

    public string? CpuVendor { get; set; }

    public string? CpuBrand { get; set; }

    public int ProcessorCount { get; set; }

    public DevicePlatform PlatformType { get; set; }

    public DevicePlatformProductType PlatformProductType { get; set; }

    public DevicePlatformSuiteMask PlatformSuiteMask { get; set; }

    public string? PlatformVersion { get; set; }

    public string? PlatformName { get; set; }

    public string? PlatformServicePack { get; set; }

    public DeviceArchitecture Architecture { get; set; }

    public string? UserName { get; set; }

    public string? Locale { get; set; }

    public Language Language { get; set; }

    public string? TimezoneName { get; set; }

    public int TimezoneOffset { get; set; }

    public long MemoryLoad { get; set; }

    public long TotalPhysical { get; set; }

    public long AvailablePhysical { get; set; }

    public long TotalPageFile { get; set; }

    public long AvailablePageFile { get; set; }

    public long TotalVirtual { get; set; }

    public long AvailableVirtual { get; set; }

    public ICollection<DevicePolicy> DevicePolicies { get; set; } = new List<DevicePolicy>();

    public ICollection<NetworkAdapter> NetworkAdapters { get; set; }

    public ICollection<DeviceIdentifier> DeviceIdentifiers { get; set; }

    public ICollection<StorageDisk> StorageDisks { get; set; } = new List<StorageDisk>();

    public ICollection<InstalledApplication> InstalledApplications { get; set; } = new List<InstalledApplication>();

    public ICollection<DeviceLocation> DeviceLocations { get; set; } = new List<DeviceLocation>();

    public virtual ICollection<WindowsUpdate> WindowsUpdates { get; set; } = new List<WindowsUpdate>();

    #region NotMapped

    [NotMapped]
    public string HostAddressIpAddress
    {
        get
        {
            if (this.HostAddress != null)
            {
                // new IPAddress(long) lays the number out little-endian, so 167772161 first
                // becomes 1.0.0.10. That result then passes through ReverseIp.
                return new IPAddress(this.HostAddress.GetValueOrDefault()).ReverseIp();
            }

            return string.Empty;
        }

        set
        {
            // A null or empty string stores 0 rather than null, so afterwards the getter no longer
            // returns an empty string. Text that is not an address makes IPAddress.Parse throw.
            this.HostAddress = !string.IsNullOrEmpty(value)
                ? BitConverter.ToUInt32(IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray())
                : 0;
        }
    }

    #endregion NotMapped
}
