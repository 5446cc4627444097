/*
 * Accepts an agent's device snapshot, refreshes the stored device record for that agent and saves
 * it. The agent is loaded with its device and related collections, and copies of the stored device
 * and the incoming snapshot are compared for hardware-change notifications before any stored field
 * is overwritten. Scalar fields are then replaced from the snapshot, network adapters and disks
 * are reconciled by synchronizer classes, and a reported location is appended under a capped
 * history. Last-seen time, caller address and subnet are recorded, and a device without a group
 * may be linked to one named by the install location.
 */
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System.Diagnostics.CodeAnalysis;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.Diagnostics;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class AgentsV2Controller : Controller
{
    [HttpPost("Synchronize/{agentId}")]
    [SuppressMessage("Style", "IDE0060:Błędny parametr jest usunięty")]
    public async Task<IActionResult> Synchronize(Guid agentId, [FromBody] AgentDeviceSnapshotV2 snapshot)
    {
        // A missing body is rejected with 400 before any database access.
        if (snapshot == null)
            return BadRequest();

        // Agent details in the AgentService database
        var agent = await _context.Agents.Include(x => x.Device)
            .Include(x => x.Device.DeviceIdentifiers)
            .Include(x => x.Device.NetworkAdapters)
            .Include(x => x.Device.StorageDisks)
            .Include(x => x.Device.DeviceLocations)
            .Include(x => x.Device.WindowsUpdates)
            .FirstOrDefaultAsync(x => x.Id == agentId);
        // An unknown agent id yields 404; the Include calls above load the related collections
        // that the steps below read or modify.
        if (agent == null)
            return NotFound();

        // Check hardware changes for notifications
        var device = new Device();
        // The copies are taken while the agent's device still holds its previous values, so the
        // notification check compares old state against the incoming snapshot.
        var deviceSnapshot = new DeviceSnapshot();
        ObjectCopier.CopyProperties(agent?.Device, device);
        ObjectCopier.CopyProperties(snapshot, deviceSnapshot);
        await NotificationHelper.CheckHardwareChangeForNotifications(_context, device, deviceSnapshot);

        // A single UTC timestamp is captured once and used as the last-seen time.
        var dateTimeNow = DateTime.UtcNow;

        agent.Device.Manufacturer = snapshot?.Manufacturer;
        agent.Device.Model = snapshot?.Model;
        agent.Device.CpuBrand = snapshot?.CpuBrand;
        agent.Device.CpuVendor = snapshot?.CpuVendor;
        agent.Device.ProcessorCount = snapshot == null ? 0 : snapshot.ProcessorCount;
        agent.Device.DeviceToken = snapshot?.DeviceToken;
        // When the snapshot has no Platform section, these three fields fall back to their type
        // defaults.
        agent.Device.PlatformType = snapshot?.Platform?.Type ?? default;
        agent.Device.PlatformProductType = snapshot?.Platform?.ProductType ?? default;
        agent.Device.PlatformSuiteMask = snapshot?.Platform?.SuiteMask ?? default;
        agent.Device.PlatformVersion = snapshot?.Platform?.Version;
        agent.Device.PlatformServicePack = snapshot?.Platform?.ServicePack;
        agent.Device.UserName = snapshot?.UserName;
        agent.Device.Locale = snapshot?.Locale;
        // English is used when the snapshot has no language or the culture conversion yields null.
        agent.Device.Language = snapshot?.Language?.GetLanguageFromCulture() ?? Language.English;
        agent.Device.TimezoneName = snapshot?.Timezone?.Name;
        agent.Device.TimezoneOffset = snapshot?.Timezone?.Offset ?? 0;
        // The platform name is derived from the four platform fields assigned just above, so it
        // must come after them.
        agent.Device.PlatformName = PlatformInfo.GetPlatformName(agent.Device.PlatformType, agent.Device.PlatformProductType, agent.Device.PlatformSuiteMask, agent.Device.PlatformVersion);
        // An agent reporting Win3264 is stored as Win3264OnWin64; a missing architecture defaults
        // to X86.
        if (snapshot?.Architecture == DeviceArchitecture.Win3264)
            agent.Device.Architecture = DeviceArchitecture.Win3264OnWin64;
        else
            agent.Device.Architecture = snapshot?.Architecture ?? DeviceArchitecture.X86;

        var networkAdapterSynchronizer = new NetworkAdapterSynchronizer(agent.Device);
        // Missing adapter or disk lists are replaced with empty lists, so each synchronizer always
        // receives a non-null incoming collection.
        networkAdapterSynchronizer.Sync(snapshot?.NetworkAdapters ?? new List<Models.DataContracts.NetworkAdapterDto>(), agent.Device.NetworkAdapters);
        var storageDiskSynchronizer = new StorageDiskSynchronizer(agent.Device);
        storageDiskSynchronizer.Sync(snapshot?.StorageDisks ?? new List<Models.DataContracts.StorageDiskDto>(), agent.Device.StorageDisks);
        if (snapshot.DeviceLocationDto != null)
        {
            agent.Device.DeviceLocations.Add(new DeviceLocation()
            {
                DeviceId = agent.DeviceId,
                Latitude = snapshot.DeviceLocationDto.Latitude,
                Longitude = snapshot.DeviceLocationDto.Longitude
            });
            // A missing or non-integer MaximumLocationHistory setting falls back to the restore
            // constant.
            if (!int.TryParse(_context.Settings.FirstOrDefault(x => x.Key == "MaximumLocationHistory")?.Value, out int maximumLocationHistory))
                maximumLocationHistory = GeneralVariables.MaximumLocationHistoryCountRestore;
            // With a limit of 10, adding an 11th location gives a count of 11, so the one with the
            // earliest CreationTime is removed; at most one entry is dropped per call.
            if (agent.Device.DeviceLocations.Count > maximumLocationHistory)
                agent.Device.DeviceLocations.Remove(agent.Device.DeviceLocations.OrderBy(x => x.CreationTime).FirstOrDefault());
        }
        // The caller's address is stored twice, in integer form as HostAddress and in string form
        // as OldHostAddress.
        var deviceAddress = this.GetRemoteIpAddressInt();
        agent.Device.LastSeenTime = dateTimeNow;
        agent.Device.HostAddress = deviceAddress;
        agent.Device.OldHostAddress = this.GetRemoteIPAddress();
        // Subnet comes from the first adapter that has a mask, or is an empty string when none has
        // one.
        agent.Subnet = agent.Device?.NetworkAdapters?.FirstOrDefault(x => x.IPv4SubnetMask != null)?.IPv4SubnetMask ?? "";
        agent.Device.Name = DeviceInfo.GetDeviceName(agent.Device.DeviceIdentifiers);
        agent.Device.UniqueId = snapshot?.DeviceUniqueId;
        // Each memory figure defaults to 0 when the snapshot has no Memory section.
        agent.Device.MemoryLoad = snapshot?.Memory?.MemoryLoad ?? 0;
        agent.Device.TotalPhysical = snapshot?.Memory?.TotalPhysical ?? 0;
        agent.Device.AvailablePhysical = snapshot?.Memory?.AvailablePhysical ?? 0;
        agent.Device.TotalPageFile = snapshot?.Memory?.TotalPageFile ?? 0;
        agent.Device.AvailablePageFile = snapshot?.Memory?.AvailablePageFile ?? 0;
        agent.Device.TotalVirtual = snapshot?.Memory?.TotalVirtual ?? 0;
        agent.Device.AvailableVirtual = snapshot?.Memory?.AvailableVirtual ?? 0;

        // Link with an remote management group specified at deployment
        if (!agent.Device.GroupId.HasValue && !string.IsNullOrEmpty(snapshot?.InstallLocation))
        {
            // A device is linked only when it has no group yet, and only when the install location
            // parses as a Guid that matches an existing group.
            if (Guid.TryParse(snapshot.InstallLocation, out var installLocationGuid))
            {
                var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == installLocationGuid);
                if (group != null)
                {
                    agent.Device.GroupId = group.Id;
                    await _context.SaveChangesAsync();
                }
            }
        }

        // This save persists every change made above, including the adapter, disk and location
        // updates.
        await _context.SaveChangesAsync();
        return Ok();
    }
}
