/*
 * Adapts storage disks from an agent report to the generic Synchronizer base by supplying its key,
 * lookup, field copy, add and remove steps. Every add or remove goes into the StorageDisks
 * collection of the Device passed to the constructor, so one instance serves one device for its
 * whole life.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Data;

namespace Valvarel.RemoteAdministrator.AgentService.Data
{
    /// <summary>
    /// Merges agent-reported disks into the device's list, matching on disk Name.
    /// </summary>
    public class StorageDiskSynchronizer : Synchronizer<StorageDiskDto, StorageDisk, string>
    {
        private readonly Device _device;

        public StorageDiskSynchronizer(Device device)
        {
            _device = device;
        }

        override protected string GetSourceKey(StorageDiskDto entity)
        {
            return entity.Name;
        }

        override protected string GetTargetKey(StorageDisk entity)
        {
            return entity.Name;
        }

        override protected StorageDiskDto FindSource(IEnumerable<StorageDiskDto> enumerable, string key)
        {
            // String == compares ordinally and case-sensitively, so "C:" and "c:" count as two
            // different disks.
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        override protected StorageDisk FindTarget(IEnumerable<StorageDisk> enumerable, string key)
        {
            // A null key matches a stored disk whose Name is also null, because == on two null
            // strings is true.
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        /// <summary>
        /// Sizes are replaced outright on each report, not accumulated.
        /// </summary>
        protected override void SyncEntity(StorageDiskDto source, StorageDisk target)
        {
            target.Name = source.Name;
            target.TotalSize = source.TotalSize;
            target.FreeSize = source.FreeSize;
        }

        /// <summary>
        /// Disks are added with no check for an empty Name.
        /// </summary>
        override protected void AddEntity(StorageDiskDto source)
        {
            // The Id is a fresh Guid for each added row and plays no part in matching, which uses
            // Name only.
            var target = new StorageDisk { Id = Guid.NewGuid() };

            this.SyncEntity(source, target);

            _device.StorageDisks.Add(target);
        }

        override protected void RemoveEntity(StorageDisk target)
        {
            _device.StorageDisks.Remove(target);
        }
    }
}
