/*
 * Adapts Windows update entries from an agent report to the generic Synchronizer base. It follows
 * the same key, lookup, copy, add and remove pattern as the other device synchronizers, working
 * against the WindowsUpdates collection of the Device given to the constructor. Rows are keyed by
 * Name alone, so entries that share a Name are treated as one update.
 */
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Data;

namespace Valvarel.RemoteAdministrator.AgentService.Data
{
    /// <summary>
    /// Merges agent-reported updates into the device's list, matching on update Name.
    /// </summary>
    public class WindowsUpdatesSynchronizer : Synchronizer<WindowsUpdateDto, WindowsUpdate, string>
    {
        private readonly Device _device;

        public WindowsUpdatesSynchronizer(Device device)
        {
            _device = device;
        }

        override protected string GetSourceKey(WindowsUpdateDto entity)
        {
            return entity.Name;
        }

        override protected string GetTargetKey(WindowsUpdate entity)
        {
            return entity.Name;
        }

        override protected WindowsUpdateDto FindSource(IEnumerable<WindowsUpdateDto> enumerable, string key)
        {
            // The comparison is ordinal and case-sensitive. When reported entries share a Name,
            // only the first is returned, so the Time and Description of later duplicates never
            // appear in this lookup's result.
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        /// <summary>
        /// Updates sharing a Name collapse onto the first match.
        /// </summary>
        override protected WindowsUpdate FindTarget(IEnumerable<WindowsUpdate> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.Name == key);
        }

        protected override void SyncEntity(WindowsUpdateDto source, WindowsUpdate target)
        {
            target.Name = source.Name;
            // Time is copied as reported, so a changed value overwrites the stored one instead of
            // keeping the earlier time.
            target.Time = source.Time;
            target.Description = source.Description;
        }

        /// <summary>
        /// Updates with a null or empty Name are skipped, as Name is the match key.
        /// </summary>
        override protected void AddEntity(WindowsUpdateDto source)
        {
            if (string.IsNullOrEmpty(source.Name))
            {
                return;
            }

            // The Guid is this row's own identity and is never compared; matching relies only on
            // Name.
            var target = new WindowsUpdate { Id = Guid.NewGuid() };

            this.SyncEntity(source, target);

            _device.WindowsUpdates.Add(target);
        }

        override protected void RemoveEntity(WindowsUpdate target)
        {
            _device.WindowsUpdates.Remove(target);
        }
    }
}
