/*
 * Reconciles a device's stored network adapters with incoming adapter DTOs, matching both sides by
 * MAC address string. The overrides give the generic Synchronizer base its key, lookup,
 * field-copy, add and remove steps. New adapters get a fresh Guid, and adds and removes act on the
 * NetworkAdapters collection of the Device passed in.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Data;

namespace Valvarel.RemoteAdministrator.AgentService.Data
{
    public class NetworkAdapterSynchronizer : Synchronizer<NetworkAdapterDto, NetworkAdapter, string>
    {
        private readonly Device _device;

        public NetworkAdapterSynchronizer(Device device)
        {
            _device = device;
        }

        override protected string GetSourceKey(NetworkAdapterDto entity)
        {
            return entity.Mac;
        }

        override protected string GetTargetKey(NetworkAdapter entity)
        {
            return entity.Mac;
        }

        override protected NetworkAdapterDto FindSource(IEnumerable<NetworkAdapterDto> enumerable, string key)
        {
            // Ordinal, case-sensitive comparison, so the same address written in different letter
            // case or separators counts as a different adapter.
            return enumerable.FirstOrDefault(x => x.Mac == key);
        }

        override protected NetworkAdapter FindTarget(IEnumerable<NetworkAdapter> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.Mac == key);
        }

        /// <summary>
        /// Copies every address field, so a null value in the DTO clears the stored value.
        /// </summary>
        protected override void SyncEntity(NetworkAdapterDto source, NetworkAdapter target)
        {
            target.Name = source.Name;
            target.IPv4Address = source.IPv4Address;
            target.IPv4SubnetMask = source.IPv4SubnetMask;
            target.IPv4Subnet = source.IPv4Subnet;
            target.IPv6Address = source.IPv6Address;
            target.IPv6SubnetMask = source.IPv6SubnetMask;
            target.IPv6Subnet = source.IPv6Subnet;
            target.Mac = source.Mac;
        }

        override protected void AddEntity(NetworkAdapterDto source)
        {
            // Unlike installed applications, no field is checked first, so an adapter with an
            // empty name or MAC is still added.
            var target = new NetworkAdapter { Id = Guid.NewGuid() };

            this.SyncEntity(source, target);

            _device.NetworkAdapters.Add(target);
        }

        override protected void RemoveEntity(NetworkAdapter target)
        {
            _device.NetworkAdapters.Remove(target);
        }
    }
}
