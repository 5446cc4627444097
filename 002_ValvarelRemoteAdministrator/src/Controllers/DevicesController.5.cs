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
    [HttpGet("{reportType}/internetActivity")]
    public async Task<IActionResult> GetApplicationsInternetActivity(ReportTypeFlag reportType)
    {
        var thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
        var oneDayAgo = GeneralVariables.GetOneDayAgo();

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.None, PageId.AccessableDevices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        var query = _context.InternetActivityLogs
            .AsNoTracking().AsQueryable();

        if (reportType == ReportTypeFlag.Monthly)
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
        
        var hub = query.GroupBy(e => e.AppName)
            .Select(e => new InternetActivityLog()
            {
                AppName = e.Key,
                CreationTime = e.Min(x => x.CreationTime),
                Upload = e.Sum(x => x.Upload),
                Download = e.Sum(x => x.Download)
            });
        
       
        var deviceList = hub.ProjectTo<InternetActivityLogDto>(_mapper.ConfigurationProvider);

        var result = await this.ExecuteAsync(deviceList, x => x);

        return Ok(result);
    }

    [HttpDelete("{deviceId}/removeDevice")]
    public async Task<IActionResult> RemoveDevice(Guid deviceId)
    {
        var auditLog = new AuditLog();
        auditLog.AuditLogActionType = AuditLogActionType.DeviceList;
        auditLog.HostAddress = this.GetRemoteIpAddressInt();
        auditLog.AuditLogDomain = AuditLogDomain.RemoteAdministrator;
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.AccessableDevices, PageId.None, auditLog);

        var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == deviceId);
        if (device == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, new List<Guid>() { deviceId });

        auditLog.Details = device.Name;

        if (device.Agents.Any())
        {
            foreach (var deviceAgent in device.Agents)
            {
                deviceAgent.State = AgentState.Deleted;
                if (ValvarelWebHost.IsRedisInUse())
                {
                    RedisHelper.ClearInfoWithAgentId(deviceAgent.Id);
                }
            }

            await _context.SaveChangesAsync();
        }




        RemoveDevicesHelper.Enqueue(deviceId);

        auditLog.AuditLogSeverity = AuditLogSeverity.Notice;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok();
    }

    [HttpPut("removeDevices")]
    public async Task<IActionResult> RemoveDevices([FromBody] List<Guid> devicesWillDelete)
    {
        var auditLog = new AuditLog();
        auditLog.AuditLogActionType = AuditLogActionType.DeviceList;
        auditLog.HostAddress = this.GetRemoteIpAddressInt();
        auditLog.AuditLogDomain = AuditLogDomain.RemoteAdministrator;
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.AccessableDevices, PageId.None, auditLog);
        await UserHelper.CheckUserPermittedGroupAsync(_context, currentUser, null, devicesWillDelete);

        var auditLogValues = new List<string>();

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
                        deviceAgent.State = AgentState.Deleted;
                    }

                    await _context.SaveChangesAsync();
                }

                RemoveDevicesHelper.Enqueue(deviceId);
            }
        }

        auditLog.AuditLogSeverity = AuditLogSeverity.Notice;
        auditLog.Details = string.Join(",", auditLogValues);
        await _context.CreateAuditLogAsync(auditLog, currentUser);

        return Ok();
    }

    private Task<Agent> FindAgentAsync(string deviceUniqueId, AgentType agentType)
    {
        return _context.DeviceIdentifiers.Where(x => x.Type == DeviceIdentifierType.UniqueId && x.Value == deviceUniqueId)
            .SelectMany(x => x.Device.Agents, (x, app) => app).FirstOrDefaultAsync(x => x.Type == agentType);
    }

    [HttpPost("getDeviceByInstalledApplication")]
    public async Task<IActionResult> GetDeviceByInstalledApplication(
        [FromBody] InstalledApplicationInfo applicationInfo)
    {
        var agent = await FindAgentAsync(applicationInfo.DeviceUniqueId, AgentType.Usb);

        if (agent == null)
            return NotFound();

        var installedApplicationInDb = await _context.InstalledApplications.Where(u =>
            u.DeviceId == agent.DeviceId && u.AppName == applicationInfo.AppName &&
            u.Version == applicationInfo.AppVersion).FirstOrDefaultAsync();

        ApiResultReturn resultReturn;

        if (installedApplicationInDb != null)
        {
            resultReturn = new ApiResultReturn()
                { Id = installedApplicationInDb.Id, DeviceName = agent.Device.Name };
            return Ok(resultReturn);
        }

        var newInstalledApplication = new InstalledApplication()
        {
            Id = Guid.NewGuid(),
            AppName = applicationInfo.AppName,
            Version = applicationInfo.AppVersion,
            DeviceId = agent.DeviceId,
            ProductCode = applicationInfo.ProductCode,
            InstallLocation = applicationInfo.InstallLocation,
            PolicyList = new List<InstalledApplicationPolicy>(),
            IsRejected = false,
            IntegrationId = agent.IntegrationId
        };

        await _context.InstalledApplications.AddAsync(newInstalledApplication);
        await _context.SaveChangesAsync();

        resultReturn = new ApiResultReturn()
            { Id = newInstalledApplication.Id, DeviceName = agent.Device.Name };

        return Ok(resultReturn);
    }

    [HttpPost("addDeviceNickname")]
    public async Task<IActionResult> AddDeviceNickname([FromBody] DeviceNickname deviceNickname)
    {
        var auditLog = new AuditLog();
        auditLog.AuditLogActionType = AuditLogActionType.AddDeviceNickname;
        auditLog.HostAddress = this.GetRemoteIpAddressInt();
        auditLog.AuditLogDomain = AuditLogDomain.RemoteAdministrator;

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);

        UserHelper.CheckUserPermission(_context, currentUser, PageId.AccessableDevices, PageId.None, auditLog);
        var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == deviceNickname.DeviceId);
        if (device == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        await UserHelper.CheckUserPermittedGroupAsync(_context, currentUser, null, new List<Guid>() { device.Id });

        device.Nickname = deviceNickname.Nickname;

        await _context.SaveChangesAsync();
        
        auditLog.AuditLogSeverity = AuditLogSeverity.Notice;
        auditLog.Details = device.Name;
        await _context.CreateAuditLogAsync(auditLog, currentUser);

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
        var deviceList = await GeneralVariables.GetInfectedDevices(_context);

        var result = _mapper.Map<List<DeviceDto>>(deviceList);

        foreach (var device in result.Where(device => device.PolicyVersion > 0))
        {
            device.PolicyVersion =
                _context.CompanyPolicyTemplateDeviceAssignments.ToList().First(x => x.DeviceId == device.Id).PolicyVersion;
        }

        return Ok(result);
    }
    [HttpGet("getAgentVersionList")]
    public async Task<IActionResult> GetAgentVersions()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.None, PageId.AccessableDevices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);


        var deviceList = await _context.Agents.Select(x=>x.AntivirusEngineVersion).Distinct().ToListAsync();

        return Ok(deviceList);
    }
    
    [HttpGet("getCommandLineLogs")]
    public async Task<IActionResult> GetCommandLineLogs()
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.None, PageId.AccessableDevices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        
        var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

        var commandList = _context.CLLogs
            .Where(x=>x.DeviceId == deviceId);
        
        var commandListDto = commandList.ProjectTo<CLLogDto>(_mapper.ConfigurationProvider);

        var result = await this.ExecuteAsync(commandListDto, x => x);
        
        return Ok(result);
    }
    
    [HttpDelete("{id}/removeCommandLineLog")]
    public async Task<IActionResult> RemoveCommandLineLog(Guid id)
    {
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.None, PageId.AccessableDevices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);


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
        UserHelper.CheckUserPermission(_context, currentUser, PageId.None, PageId.AccessableDevices);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
            return BadRequest(userHelperResponse.Message);

        var deviceId = ObjectParser.ParseGuid(Request.Query["deviceId"].ToString());

        var fileIntegrityList = _context.FileIntegrities.Where(x => x.DeviceId == deviceId);

        var fileIntegrityListDto = fileIntegrityList.ProjectTo<FileIntegrityDto>(_mapper.ConfigurationProvider);

        var result = await this.ExecuteAsync(fileIntegrityListDto, x => x);

        return Ok(result);
    }

}
