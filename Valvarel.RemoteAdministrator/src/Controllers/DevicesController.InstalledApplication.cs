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
// getDeviceByInstalledApplication, moved line for line out of DevicesController.RemoveDevices.cs: written against another
// model of installed applications (AppName, ProductCode, PolicyList, IntegrationId, a USB agent type); not compiled.
public partial class DevicesController : Controller
{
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

}
