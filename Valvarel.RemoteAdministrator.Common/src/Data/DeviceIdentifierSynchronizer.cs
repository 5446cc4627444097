/*
 * Keeps a device's identifier list in line with incoming identifier data, matching items by their
 * Type. Through the base Sync, an existing identifier whose Type appears in the incoming data gets
 * the incoming Value, and one whose Type is missing is removed from the device. An incoming Type
 * with no match becomes a new identifier with a fresh Guid. All additions and removals go to the
 * DeviceIdentifiers collection of the device given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Data
{
    public class DeviceIdentifierSynchronizer : Synchronizer<DeviceIdentifierDto, DeviceIdentifier, DeviceIdentifierType>
    {
        /// <summary>
        /// Device whose DeviceIdentifiers collection AddEntity and RemoveEntity change.
        /// </summary>
        private readonly Device _device;

        public DeviceIdentifierSynchronizer(Device device)
        {
            _device = device;
        }

        protected override DeviceIdentifierType GetSourceKey(DeviceIdentifierDto entity)
        {
            return entity.Type;
        }

        protected override DeviceIdentifierType GetTargetKey(DeviceIdentifier entity)
        {
            return entity.Type;
        }

        protected override DeviceIdentifierDto FindSource(IEnumerable<DeviceIdentifierDto> enumerable, DeviceIdentifierType key)
        {
            // If several entries share one Type, the first one wins.
            return enumerable.FirstOrDefault(x => x.Type == key);
        }

        protected override DeviceIdentifier FindTarget(IEnumerable<DeviceIdentifier> enumerable, DeviceIdentifierType key)
        {
            return enumerable.FirstOrDefault(x => x.Type == key);
        }

        protected override void SyncEntity(DeviceIdentifierDto source, DeviceIdentifier target)
        {
            target.Type = source.Type;
            target.Value = source.Value;
        }

        protected override void AddEntity(DeviceIdentifierDto source)
        {
            // A fresh Guid is set here because SyncEntity copies only Type and Value.
            var target = new DeviceIdentifier()
            {
                Id = Guid.NewGuid()
            };

            SyncEntity(source, target);
            _device.DeviceIdentifiers.Add(target);
        }

        protected override void RemoveEntity(DeviceIdentifier target)
        {
            _device.DeviceIdentifiers.Remove(target);
        }
    }
}
