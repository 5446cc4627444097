/*
 * Serves the device-management API: per-application internet usage reports, queued device removal,
 * device nicknames, infected devices, agent engine versions, and per-device command-line and
 * file-integrity logs. Every action first resolves the authenticated user and calls
 * UserHelper.CheckUserPermission. Most read actions also require CheckUserAdmin to return an empty
 * Message and otherwise answer 400 with that message. Mutating actions create an AuditLog first,
 * fill in severity and details along the way, and persist it through CreateAuditLogAsync. Removal
 * does not delete rows here: it sets agents to RemovePlanned, saves, and then hands the device id
 * to RemoveDevicesHelper.Enqueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Valvarel.RemoteAdministrator.Controllers;
public partial class DevicesController : Controller
{
    /// <summary>
    /// Any reportType other than the two checked flags leaves the query unfiltered, so the report
    /// then covers every log row.
    /// </summary>
    [HttpGet("{reportType}/internetActivity")]
    public async Task<IActionResult> GetApplicationsInternetActivity(ReportTypeFlag reportType)
    {
        // Both cutoffs are computed up front, although at most one of them is used.
        var thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
        var oneDayAgo = GeneralVariables.GetOneDayAgo();

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Devices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        // This default query is used unchanged when reportType matches neither branch below.
        var query = _context.InternetActivityLogs
            .AsNoTracking().AsQueryable();

        // Each branch rebuilds the query from the table rather than narrowing the default one. The
        // comparison is strict, so a row stamped exactly at the cutoff is excluded.
        if (reportType == ReportTypeFlag.InternetActivitiesLast30Days)
        {
            query = _context.InternetActivityLogs
                .AsNoTracking()
                .Where(x=>x.CreationTime > thirtyDaysAgo).AsNoTracking().AsQueryable();
        }

        if (reportType == ReportTypeFlag.Daily)
        {
            query = _context.InternetActivityLogs
                .AsNoTracking()
                .Where(x=>x.CreationTime > oneDayAgo).AsNoTracking().AsQueryable();
        }
        
        // Collapses the rows to one per AppName, with traffic summed and the earliest CreationTime
        // kept. For example, rows ("A", upload 10) and ("A", upload 5) become one row with upload
        // 15. Nothing runs until DataTableQuery enumerates the query.
        var hub = query.GroupBy(e => e.AppName)
            .Select(e => new InternetActivityLog()
            {
                AppName = e.Key,
                CreationTime = e.Min(x => x.CreationTime),
                Upload = e.Sum(x => x.Upload),
                Download = e.Sum(x => x.Download)
            });
        
       
        // ProjectTo keeps the DTO mapping inside the query instead of mapping loaded entities.
        var deviceList = hub.ProjectTo<InternetActivityLogDto>(_mapper.ConfigurationProvider);

        var result = await DataTableQuery.ExecuteAsync(this, deviceList, x => x);

        return Ok(result);
    }

    /// <summary>
    /// Marks the device's agents for removal, drops their Redis entries, and queues the device for
    /// deletion. The device row itself is not deleted in this request.
    /// </summary>
    [HttpDelete("{deviceId}/removeDevice")]
    public async Task<IActionResult> RemoveDevice(Guid deviceId)
    {
        // The audit log is built before the permission check because CheckUserPermission receives
        // it.
        var auditLog = new AuditLog();
        auditLog.AuditLogActionType = AuditLogActionType.Delete;
        auditLog.HostAddress = this.GetRemoteIpAddressInt();
        auditLog.AuditLogDomain = AuditLogDomain.Device;
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Undefined, auditLog);

        // Agents must be included because the loop below changes each agent's State.
        var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == deviceId);
        // An unknown id records an Error audit entry and returns 400 without enqueuing anything.
        if (device == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // The group check runs only after the device is found, so an unknown id never reaches it.
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, new List<Guid>() { deviceId });

        auditLog.Details = device.Name;

        // A device without agents skips the save but is still enqueued.
        if (device.Agents.Any())
        {
            foreach (var deviceAgent in device.Agents)
            {
                deviceAgent.State = AgentState.RemovePlanned;
                if (ValvarelWebHost.IsRedisInUse())
                {
                    RedisHelper.ClearInfoWithAgentId(deviceAgent.Id);
                }
            }

            // One save covers every agent's state change and runs before the enqueue, so
            // RemovePlanned is stored before the id is queued.
            await _context.SaveChangesAsync();
        }




        RemoveDevicesHelper.Enqueue(deviceId);

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok();
    }

    /// <summary>
    /// The group permission is checked once for the whole list before the loop. Ids with no
    /// matching device are skipped silently. A single audit entry covers the batch.
    /// </summary>
    [HttpPut("removeDevices")]
    public async Task<IActionResult> RemoveDevices([FromBody] List<Guid> devicesWillDelete)
    {
        var auditLog = new AuditLog();
        auditLog.AuditLogActionType = AuditLogActionType.Delete;
        auditLog.HostAddress = this.GetRemoteIpAddressInt();
        auditLog.AuditLogDomain = AuditLogDomain.Device;
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Devices, PageId.Undefined, auditLog);
        await UserHelper.CheckUserPermittedGroupAsync(_context, currentUser, null, devicesWillDelete);

        var auditLogValues = new List<string>();

        // Each id costs one lookup and, when the device has agents, one save. A duplicate id is
        // processed and enqueued again.
        foreach (var deviceId in devicesWillDelete)
        {
            var device = await _context.Devices.Include(x => x.Agents)
                .FirstOrDefaultAsync(x => x.Id == deviceId);
            if (device != null)
            {
                auditLogValues.Add(device.Name);

                if (device.Agents.Any())
                {
                    foreach (var deviceAgent in device.Agents)
                    {
                        deviceAgent.State = AgentState.RemovePlanned;
                    }

                    await _context.SaveChangesAsync();
                }

                RemoveDevicesHelper.Enqueue(deviceId);
            }
        }

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        // Found names are comma-joined: "PC1" and "PC2" give "PC1,PC2". If no id matched, Details
        // is an empty string.
        auditLog.Details = string.Join(",", auditLogValues);
        await _context.CreateAuditLogAsync(auditLog, currentUser);

        return Ok();
    }

    [HttpPost("addDeviceNickname")]
    public async Task<IActionResult> AddDeviceNickname([FromBody] DeviceNickname deviceNickname)
    {
        var auditLog = new AuditLog();
        auditLog.AuditLogActionType = AuditLogActionType.Modify;
        auditLog.HostAddress = this.GetRemoteIpAddressInt();
        auditLog.AuditLogDomain = AuditLogDomain.Device;

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        // Invalid input is handed to _inputControlHelper with the audit log, before any permission
        // check runs.
        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);

        UserHelper.CheckUserPermission(_context, currentUser, PageId.Devices, PageId.Undefined, auditLog);
        var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == deviceNickname.DeviceId);
        if (device == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // The group check uses the id of the device that was loaded.
        await UserHelper.CheckUserPermittedGroupAsync(_context, currentUser, null, new List<Guid>() { device.Id });

        device.Nickname = deviceNickname.Nickname;

        // The nickname is saved before the success audit entry is written.
        await _context.SaveChangesAsync();
        
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = device.Name;
        await _context.CreateAuditLogAsync(auditLog, currentUser);

        // Only the first agent's Redis entry is refreshed, and it receives the device with its new
        // nickname.
        if (device.Agents.Any())
        {
            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.ChangeInfoWithAgentId(device.Agents.FirstOrDefault().Id, device);
            }
        }

        return Ok();
    }


    [HttpGet("getInfectedDevices")]
    public async Task<IActionResult> GetInfectedDevices()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Devices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        // The list comes back already materialized, so the DTO mapping happens in memory.
        var deviceList = await GeneralVariables.GetInfectedDevices(_context);

        var result = _mapper.Map<List<DeviceDto>>(deviceList);

        return Ok(result);
    }
    [HttpGet("getAgentVersionList")]
    public async Task<IActionResult> GetAgentVersions()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Devices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);


        // Returns the distinct engine versions across all agents, not per device.
        var deviceList = await _context.Agents.Select(x=>x.AntivirusEngineVersion).Distinct().ToListAsync();

        return Ok(deviceList);
    }
    
    [HttpGet("getCommandLineLogs")]
    public async Task<IActionResult> GetCommandLineLogs()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Devices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        
        // The device id comes from the query string rather than the route. ObjectParser.ParseGuid
        // turns it into a Guid.
        var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

        // The query stays deferred, so DataTableQuery executes it.
        var commandList = _context.CLLogs
            .Where(x=>x.DeviceId == deviceId);
        
        var commandListDto = commandList.ProjectTo<CLLogDto>(_mapper.ConfigurationProvider);

        var result = await DataTableQuery.ExecuteAsync(this, commandListDto, x => x);
        
        return Ok(result);
    }
    
    [HttpDelete("{id}/removeCommandLineLog")]
    public async Task<IActionResult> RemoveCommandLineLog(Guid id)
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Devices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);


        // A missing id is not an error: nothing is removed, SaveChangesAsync still runs, and the
        // result is 200.
        var command = _context.CLLogs.FirstOrDefault(x => x.Id == id);
        if (command != null)
        {
            _context.CLLogs.Remove(command);
        }
        await _context.SaveChangesAsync();
        
        return Ok();
    }
    
    [HttpGet("getFileIntegrityLogs")]
    public async Task<IActionResult> GetFileIntegrityLogs()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.Devices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

        // Follows the same deferred per-device query pattern as GetCommandLineLogs.
        var fileIntegrityList = _context.FileIntegrities.Where(x => x.DeviceId == deviceId);

        var fileIntegrityListDto = fileIntegrityList.ProjectTo<FileIntegrityDto>(_mapper.ConfigurationProvider);

        var result = await DataTableQuery.ExecuteAsync(this, fileIntegrityListDto, x => x);

        return Ok(result);
    }

}
