/*
 * Reconciles a device's stored installed-application records with a list of application DTOs,
 * matching the two sides by ProductId. The overrides supply the key, lookup, copy, add and remove
 * steps for the generic Synchronizer base. Adds and removes act directly on the
 * InstalledApplications collection of the Device given to the constructor.
 */
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Data
{
    public class InstalledApplicationSynchronizer : Synchronizer<InstalledApplicationDto, InstalledApplication, string>
    {
        /// <summary>
        /// Owner of the collection that AddEntity and RemoveEntity change, so the device must
        /// already be loaded with its applications.
        /// </summary>
        private readonly Device _device;

        public InstalledApplicationSynchronizer(Device device)
        {
            _device = device;
        }

        override protected string GetSourceKey(InstalledApplicationDto entity)
        {
            return entity.ProductId;
        }

        override protected string GetTargetKey(InstalledApplication entity)
        {
            return entity.ProductId;
        }

        override protected InstalledApplicationDto FindSource(IEnumerable<InstalledApplicationDto> enumerable, string key)
        {
            // Returns the first entry whose ProductId matches by ordinal, case-sensitive string
            // equality, or null when none does; later duplicates are never seen.
            return enumerable.FirstOrDefault(x => x.ProductId == key);
        }

        override protected InstalledApplication FindTarget(IEnumerable<InstalledApplication> enumerable, string key)
        {
            return enumerable.FirstOrDefault(x => x.ProductId == key);
        }

        protected override void SyncEntity(InstalledApplicationDto source, InstalledApplication target)
        {
            target.Name = source.Name;
            // Copying the key matters for new records, which start with only an Id.
            target.ProductId = source.ProductId;
            target.Publisher = source.Publisher;
            target.Version = source.Version;
        }

        override protected void AddEntity(InstalledApplicationDto source)
        {
            // A DTO with a null or empty Name is skipped, so no record is created for it.
            if (string.IsNullOrEmpty(source.Name))
            {
                return;
            }

            // A fresh Guid is assigned here because SyncEntity copies no Id.
            var target = new InstalledApplication { Id = Guid.NewGuid() };

            this.SyncEntity(source, target);

            _device.InstalledApplications.Add(target);
        }

        override protected void RemoveEntity(InstalledApplication target)
        {
            _device.InstalledApplications.Remove(target);
        }
    }
}
