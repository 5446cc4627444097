/*
 * Supplies the hooks that a Synchronizer uses to reconcile a device's stored WindowsUpdate rows
 * with incoming WindowsUpdateDto records, keyed by update name.
 */
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Extensions
{
    public class WindowsUpdatesSynchronizer : Synchronizer<WindowsUpdateDto, WindowsUpdate, string>
    {
        private Device _device;

        public WindowsUpdatesSynchronizer(Device device)
        {
            _device = device;
        }

        /// <summary>
        /// Matching uses case-sensitive string equality on Name; with duplicate names the Find
        /// methods return the first.
        /// </summary>
        protected override string GetSourceKey(WindowsUpdateDto entity)
        {
            return entity.Name;
        }

        protected override string GetTargetKey(WindowsUpdate entity)
        {
            return entity.Name;
        }

        protected override WindowsUpdateDto FindSource(IEnumerable<WindowsUpdateDto> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        protected override WindowsUpdate FindTarget(IEnumerable<WindowsUpdate> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        protected override void SyncEntity(WindowsUpdateDto source, WindowsUpdate target)
        {
            // Name, time and description are all overwritten from the source. Name is included so
            // AddEntity can fill a new row with the same method.
            target.Name = source.Name;
            target.Time = source.Time;
            target.Description = source.Description;
        }

        protected override void AddEntity(WindowsUpdateDto source)
        {
            // Records with a null or empty name are skipped, so no nameless row is ever created.
            if (String.IsNullOrEmpty(source.Name))
                return;

            // Each new row is identified by a fresh Guid.
            var entity = new WindowsUpdate { Id = Guid.NewGuid() };
            this.SyncEntity(source, entity);
            _device.WindowsUpdates.Add(entity);
        }

        protected override void RemoveEntity(WindowsUpdate target)
        {
            // Removal only detaches the row from the device's WindowsUpdates collection.
            _device.WindowsUpdates.Remove(target);
        }
    }
}
