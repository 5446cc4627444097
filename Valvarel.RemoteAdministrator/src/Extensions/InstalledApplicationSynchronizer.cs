/*
 * Synchronizes a device's installed applications with a list of incoming DTOs, matching the two
 * sides by ProductId. The overrides give the Synchronizer base class a key for each side, a
 * first-match lookup by that key, a field copy, and add and remove steps. The add and remove steps
 * change the InstalledApplications collection of the device given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Extensions;

public class InstalledApplicationSynchronizer : Synchronizer<InstalledApplicationDto, InstalledApplication, string>
{
    /// <summary>
    /// The device whose InstalledApplications collection AddEntity and RemoveEntity change; it is
    /// set only in the constructor.
    /// </summary>
    private Device _device;

    #region Constructor
    public InstalledApplicationSynchronizer(Device device)
    {
        _device = device;
    }
    #endregion

    #region Fields
    #endregion

    #region Properties
    #endregion

    #region Methods
    protected override string GetSourceKey(InstalledApplicationDto entity)
    {
        return entity.ProductId;
    }

    protected override string GetTargetKey(InstalledApplication entity)
    {
        return entity.ProductId;
    }

    protected override InstalledApplicationDto FindSource(IEnumerable<InstalledApplicationDto> enumerable, string key)
    {
        // FirstOrDefault returns the first match, so if two entries share a ProductId the later
        // one is never found; no match gives null.
        return enumerable.FirstOrDefault(x => x.ProductId == key);
    }

    protected override InstalledApplication FindTarget(IEnumerable<InstalledApplication> enumerable, string key)
    {
        return enumerable.FirstOrDefault(x => x.ProductId == key);
    }

    protected override void SyncEntity(InstalledApplicationDto source, InstalledApplication target)
    {
        target.Name = source.Name;
        // Copying ProductId keeps the new entity's key equal to its source key, so FindTarget can
        // match it later.
        target.ProductId = source.ProductId;
        target.Publisher = source.Publisher;
        target.Version = source.Version;
    }

    protected override void AddEntity(InstalledApplicationDto source)
    {
        // A source with a null or empty Name is skipped and never added, unlike
        // NetworkAdapterSynchronizer, which adds every source.
        if (string.IsNullOrEmpty(source.Name)) return;

        // A fresh Guid is assigned here because SyncEntity copies no Id.
        InstalledApplication installedApplication = new InstalledApplication { Id = Guid.NewGuid() };
        SyncEntity(source, installedApplication);
        _device.InstalledApplications.Add(installedApplication);
    }

    protected override void RemoveEntity(InstalledApplication target)
    {
        _device.InstalledApplications.Remove(target);
    }
    #endregion
}
