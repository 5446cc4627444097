/*
 * Supplies the hooks that a Synchronizer uses to reconcile a device's stored StorageDisk rows with
 * incoming StorageDiskDto records, matching the two by disk name.
 */
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Extensions
{
    public class StorageDiskSynchronizer : Synchronizer<StorageDiskDto, StorageDisk, string>
    {
        /// <summary>
        /// The device whose StorageDisks collection gains added rows and loses removed ones.
        /// </summary>
        private Device _device;

        public StorageDiskSynchronizer(Device device)
        {
            _device = device;
        }

        /// <summary>
        /// Keys are compared with ordinary string equality, which is case-sensitive, so C: and c:
        /// count as different disks; with duplicate names the Find methods return the first.
        /// </summary>
        protected override string GetSourceKey(StorageDiskDto entity)
        {
            return entity.Name;
        }

        protected override string GetTargetKey(StorageDisk entity)
        {
            return entity.Name;
        }

        protected override StorageDiskDto FindSource(IEnumerable<StorageDiskDto> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        protected override StorageDisk FindTarget(IEnumerable<StorageDisk> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        protected override void SyncEntity(StorageDiskDto source, StorageDisk target)
        {
            // Name is copied too so that AddEntity can use this method to fill a new row.
            target.Name = source.Name;
            target.TotalSize = source.TotalSize;
            target.FreeSize = source.FreeSize;
        }

        protected override void AddEntity(StorageDiskDto source)
        {
            // A new row gets a fresh Guid before its fields are copied and it is attached to the
            // device.
            var entity = new StorageDisk { Id = Guid.NewGuid() };
            this.SyncEntity(source, entity);
            _device.StorageDisks.Add(entity);
        }

        protected override void RemoveEntity(StorageDisk target)
        {
            _device.StorageDisks.Remove(target);
        }
    }
}
