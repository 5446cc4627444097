/*
 * Synchronizes a device's network adapters with a list of incoming DTOs, matching the two sides by
 * Mac string. The overrides give the Synchronizer base class a key for each side, a first-match
 * lookup, a copy of the name and the IPv4 and IPv6 fields, and add and remove steps. The add and
 * remove steps change the NetworkAdapters collection of the device given to the constructor.
 */
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Extensions;

public class NetworkAdapterSynchronizer : Synchronizer<NetworkAdapterDto, NetworkAdapter, string>
{
    /// <summary>
    /// The device whose NetworkAdapters collection AddEntity and RemoveEntity change; it is set
    /// only in the constructor.
    /// </summary>
    private Device _device;

    #region Constructor
    public NetworkAdapterSynchronizer(Device device)
    {
        _device = device;
    }
    #endregion

    #region Fields
    #endregion

    #region Properties
    #endregion

    #region Methods
    protected override string GetSourceKey(NetworkAdapterDto entity)
    {
        return entity.Mac;
    }

    protected override string GetTargetKey(NetworkAdapter entity)
    {
        return entity.Mac;
    }

    protected override NetworkAdapterDto FindSource(IEnumerable<NetworkAdapterDto> enumerable, string key)
    {
        // String == is an exact ordinal comparison, so "AA-BB" and "aa-bb" do not match; the first
        // match wins and no match gives null.
        return enumerable.FirstOrDefault(x => x.Mac == key);
    }

    protected override NetworkAdapter FindTarget(IEnumerable<NetworkAdapter> enumerable, string key)
    {
        return enumerable.FirstOrDefault(x => x.Mac == key);
    }

    protected override void SyncEntity(NetworkAdapterDto source, NetworkAdapter target)
    {
        target.Name = source.Name;
        target.IPv4Address = source.IPv4Address;
        target.IPv4SubnetMask = source.IPv4SubnetMask;
        target.IPv4Subnet = source.IPv4Subnet;
        target.IPv6Address = source.IPv6Address;
        target.IPv6SubnetMask = source.IPv6SubnetMask;
        target.IPv6Subnet = source.IPv6Subnet;
        // Copying Mac keeps the new adapter's key equal to its source key, so FindTarget can find
        // it afterwards.
        target.Mac = source.Mac;
    }

    protected override void AddEntity(NetworkAdapterDto source)
    {
        // Unlike installed applications, every source is added here with no field check, and a new
        // Guid is assigned because SyncEntity copies no Id.
        NetworkAdapter networkAdapter = new NetworkAdapter { Id = Guid.NewGuid() };
        SyncEntity(source, networkAdapter);
        _device.NetworkAdapters.Add(networkAdapter);
    }

    protected override void RemoveEntity(NetworkAdapter target)
    {

        // Removes the adapter from the device's collection only.
        _device.NetworkAdapters.Remove(target);
    }
    #endregion
}
