/*
 * Two device endpoints for software deployment, each run only after the caller is resolved and
 * passed through a page-permission check. CheckInstallersAreUpdate walks the selected devices and
 * matches installers by agent type, architecture, language and operating system. It gathers
 * updateable, unavailable and failed results into one list, and queues an install task for the
 * agents of devices where nothing needs updating. When a device's architecture is unknown, the
 * method first asks an external process for it, using LDAP credentials found through the device's
 * group. GetDevicesByInstalledApplication builds a filtered, permission-limited query over
 * installed applications and hands it to DataTableQuery.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class DevicesController : Controller
{
    /// <summary>
    /// Returns an UpdateCheckList in every case except two: a failed permission check, or a device
    /// whose group chain yields no LDAP server. In that second case the method returns BadRequest
    /// at once, and no install task is queued even for devices already processed.
    /// </summary>
    [HttpPost("{groupId}/checkInstallersAreUpdate")]
    public async Task<IActionResult> CheckInstallersAreUpdate(Guid groupId, [FromBody] InstallSoftwareDto installSoftwareDto)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined, null);

        var updateCheckList = new UpdateCheckList();
        // All installers are loaded into memory once, so each device's matching below runs in
        // memory rather than as a database query.
        var allInstaller = _context.Installers.ToList();
        // An empty device selection together with a real group id means the whole group's devices
        // are checked.
        if (!installSoftwareDto.SelectedDevices.Any() && groupId != Guid.Empty)
        {
            installSoftwareDto.SelectedDevices = await getSelectedDevices(groupId);
        }

        string valvarelHost= ValvarelWebHost.GetHostAndPort();
        string agentHost = ValvarelWebHost.GetAgentServiceHostAndPort();
        // True only if some update-server record has a host that differs from the web host, the
        // agent service host and the update URL.
        var checkUpdateServer = await _context.ValvarelServers.AnyAsync(x => x.Type == ValvarelServerType.UpdateServer && x.Host != valvarelHost && x.Host != agentHost && x.Host != ValvarelWebHost.GetUpdateUrl());
        var excludedUpdateServerIds = new List<Guid>();
        var onlyAgentInstalledDevices = new List<Guid>();

        foreach (var selectedDevice in installSoftwareDto.SelectedDevices)
        {
            var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == selectedDevice);
            if (device != null)
            {
                // When the request is for the Agent type and the device already has an agent of
                // that type, the request only raises IsAgentFound. The device is then skipped with
                // no installer check.
                if (device.Agents.Any(x=>x.Type==AgentType.Agent)&& installSoftwareDto.AgentType==AgentType.Agent)
                {
                    updateCheckList.IsAgentFound = true;
                    continue;
                }
                
                var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == device.GroupId);
                // Devices reported as Windows 11 are treated as Windows 10, so installers carrying
                // the Windows 10 flag match them through HasFlag.
                var operatinSystemFlag = PlatformInfo.GetOperatingSystem(device.PlatformType, device.PlatformVersion).GetValvarelOperatingSystemFlag();
                if (operatinSystemFlag==ValvarelOperatingSystemFlag.Windows11)
                {
                    operatinSystemFlag = ValvarelOperatingSystemFlag.Windows10;
                }

                List<Models.Installer> devicesSelectedInstallers;
                // With a known architecture the installers are filtered directly. Otherwise the
                // architecture is obtained by querying the machine by name below.
                if (device.Architecture!=DeviceArchitecture.Undefined)
                {
                    devicesSelectedInstallers = allInstaller.Where(x => x.AgentType == installSoftwareDto.AgentType
                        && x.Architecture == device.Architecture
                        && x.Language == installSoftwareDto.Language
                        && x.ValvarelOperatingSystem.HasFlag(operatinSystemFlag)).ToList();
                }
                else
                {
                    if (checkUpdateServer)
                    {
                        excludedUpdateServerIds = await _context.ValvarelServers.Where(x => x.Type == ValvarelServerType.UpdateServer && x.Host == valvarelHost || x.Host == agentHost || x.Host == ValvarelWebHost.GetUpdateUrl()).Select(x => x.Id).ToListAsync();
                    }
                    var remoteInstallationGroupDtos = new List<RemoteInstallationGroupDto>();
                    var remoteInstallationLdapDtos = new RemoteInstallationLdapDto()
                    {
                        CheckUpdateServer = checkUpdateServer,
                        RemoteInstallationGroupDtos = remoteInstallationGroupDtos,
                        ExcludedUpdateServerIds = excludedUpdateServerIds
                    };
                    // A device whose group cannot be found is skipped silently.
                    if (group == null) continue;
                    // The helper fills in the LDAP server and distribution point for the group. A
                    // null result or a missing LDAP server stops the whole request.
                    remoteInstallationLdapDtos = await DevicesHelper.CheckIfParentConnectedToServer(_context, group, remoteInstallationLdapDtos);
                    if (remoteInstallationLdapDtos == null || remoteInstallationLdapDtos.LdapServer == null)
                    {
                        return BadRequest("LansaRaServerNotFound");
                    }else
                    if (checkUpdateServer && !string.IsNullOrEmpty(remoteInstallationLdapDtos.DistPointAddress))
                    {
                        continue;
                    }

                    // The child process is started without the shell so that its standard output
                    // can be redirected. Its working directory is the folder of the entry
                    // assembly.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "RemoteInstallation.exe",  // Windows için tam dosya adı
                        UseShellExecute = false,
                        ArgumentList =
                        {
                            "--computerName", device.Name,
                            "--domainName", "",
                            "--userName", remoteInstallationLdapDtos.LdapServer.UserName,
                            "--password", StringEncryptor.Decrypt(remoteInstallationLdapDtos.LdapServer.Password, "ENCRYPTION_KEY_PLACEHOLDER"),
                            "--type", "Computer"
                        },
                        RedirectStandardOutput = true,
                        RedirectStandardError = false,
                        WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)
                    };
                    // Variables starting with DOTNET_ are taken out of the child's environment, so
                    // the server's runtime settings are not inherited by the child.
                    foreach (var variable in startInfo.EnvironmentVariables.Keys)
                    {
                        if (variable.ToString().StartsWith("DOTNET_"))
                        {
                            startInfo.EnvironmentVariables.Remove(variable.ToString());
                        }
                    }
                    var process = Process.Start(startInfo);

                    // The output is read to the end before WaitForExit, so a full output pipe
                    // cannot block the child; its errors are not redirected and need no reader.
                    TemporaryDeviceInfo res = LansaRaInstaller.GetInfo(process, device.Name, user?.Culture);
                    process.WaitForExit();

                    // A failed lookup records its exception text and skips the device. The
                    // remaining devices are still checked.
                    if (res.IsFailed)
                    {
                        updateCheckList.Exceptions.Add(res.Exception);
                        continue;
                    }
                    devicesSelectedInstallers = allInstaller.Where(x => x.AgentType == installSoftwareDto.AgentType
                        && x.Architecture == res.Architecture
                        && x.Language == installSoftwareDto.Language
                        && x.ValvarelOperatingSystem.HasFlag(operatinSystemFlag)).ToList();
                }

                // The message is English when the user's culture is exactly "en" and non-English
                // otherwise. It is prefixed with the device name, as in "PC01: ...".
                if (devicesSelectedInstallers.Count <= 0)
                {
                    var message = string.Equals(user.Culture, "en") ? "No Installer found for this device" : "Bu cihaz için yükleyici bulunamadı";
                    updateCheckList.Exceptions.Add(device.Name + ": " + message);
                    continue;
                }
                // Stays true only if every matching installer has a version and none of them
                // reports an update. Any updateable installer, or any installer without a version,
                // clears it.
                var deviceHasAvailableUpdate = true; ;
                foreach (var anInstaller in devicesSelectedInstallers)
                {
                    var installer = _mapper.Map<Valvarel.RemoteAdministrator.Models.DataContracts.InstallerDto>(anInstaller);
                    if (!string.IsNullOrEmpty(anInstaller.Version))
                    {
                        var updateable = InstallerUpdateChecker.IsUpdateExist(installer, user?.Culture);
                        if (updateable)
                        {
                            // Results are deduplicated by installer Id, so an installer matched by
                            // several devices appears once.
                            if (updateCheckList.UpdateableInstallers.FirstOrDefault(x => x.Id == anInstaller.Id) == null)
                            {
                                updateCheckList.UpdateableInstallers.Add(installer);
                            }
                            deviceHasAvailableUpdate = false;
                        }
                    }
                    else
                    {
                        // Installers with an empty Version go to NotAvailableInstallers instead of
                        // being checked for updates.
                        if (updateCheckList.NotAvailableInstallers.FirstOrDefault(x => x.Id == anInstaller.Id) == null)
                        {
                            updateCheckList.NotAvailableInstallers.Add(installer);
                        }
                        deviceHasAvailableUpdate = false;
                    }
                }
                if (deviceHasAvailableUpdate)
                {
                    // Only the device's first agent is queued, whatever its type.
                    var agent = device.Agents.FirstOrDefault();
                    if (agent!=null)
                    {
                        onlyAgentInstalledDevices.Add(agent.Id);
                    }
                }
            }
        }
        if (onlyAgentInstalledDevices.Any())
        {
            // A single task carries the requested language and agent type for all the collected
            // agents.
            var deviceSubmissionDto = new TaskSubmissionDto()
            {
                Parameters = JsonConvert.SerializeObject(new
                {
                    language=installSoftwareDto.Language,agentType=installSoftwareDto.AgentType,activities=1024
                }),
                Type = AgentTaskType.InstallEndpoint
            };
            await TaskHelper.InsertTaskInternal(_context, Request, deviceSubmissionDto, onlyAgentInstalledDevices.ToArray());
        }
        return Ok(updateCheckList);
    }

    /// <summary>
    /// Has two modes. When a device or group selection is given, the result covers those devices;
    /// the installedApplication text and reportType are not applied in that mode. Otherwise the
    /// result is filtered by application name and, optionally, by patch status.
    /// </summary>
    [HttpGet("{reportType}/installedApplication")]
    public async Task<IActionResult> GetDevicesByInstalledApplication(ReportTypeFlag reportType)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Deploy, null);
        var installedApplication = Request.Query["installedApplication"].ToString();
        var selectedDevices = Request.Query["selectedDevices"].ToString().Trim();
        var selectedGroups = Request.Query["selectedGroups"].ToString().Trim();

        // A non-empty message from the admin check ends the request with that message as a
        // BadRequest.
        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
        {
            return BadRequest(userHelperResponse.Message);
        }
        if (!String.IsNullOrEmpty(selectedDevices) || !String.IsNullOrEmpty(selectedGroups))
        {
            Guid[] devicesToQuery = null;
            Guid objGuid = Guid.Empty;
            var installedApplications = _context.InstalledApplications.Include(x => x.Device).AsQueryable().AsNoTracking();
            // Users who are neither admin nor permitted see only applications on devices in their
            // permitted groups.
            if (!userHelperResponse.IsAdmin && !userHelperResponse.IsPermitted)
            {
                var permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                var permittedWhereExpression = ExpressionHelper.InstalledApplicationCreateWhereExpressionForGroupId(_context, permittedGroupIds, user?.Culture);
                if (permittedWhereExpression != null)
                {
                    installedApplications = installedApplications.Where(permittedWhereExpression);
                }
            }
            // The permission-filtered set is kept here before any group filter, so the device
            // filter below starts from it and is not narrowed by the selected groups.
            var query = installedApplications;
            if (!String.IsNullOrEmpty(selectedGroups))
            {
                // Ids that fail to parse become Guid.Empty instead of raising an error.
                devicesToQuery = selectedGroups.Split(',').ToList().Select(x => Guid.TryParse(x, out objGuid) ? objGuid : Guid.Empty).ToArray();

                var whereExpressionForGroups = ExpressionHelper.InstalledApplicationCreateWhereExpressionForGroupId(_context, devicesToQuery, user?.Culture);
                if (whereExpressionForGroups != null)
                {
                    installedApplications = installedApplications. Where(whereExpressionForGroups);
                }
            }
            if (!String.IsNullOrEmpty(selectedDevices))
            {
                var selectedDeviceIds = selectedDevices.Split(',').ToList().Select(x => Guid.TryParse(x, out objGuid) ? objGuid : Guid.Empty).ToArray();

                var whereExpressionForDevices = ExpressionHelper.InstalledApplicationCreateWhereExpressionForDeviceId(_context, selectedDeviceIds, user?.Culture);
                if (whereExpressionForDevices != null)
                {
                    // With both selections the result is the union of the two sets. For example,
                    // group G1 plus device D5 yields the applications on every device in G1
                    // together with those on D5. With devices only, the device-filtered set is
                    // used on its own.
                    query = query.Where(whereExpressionForDevices);
                    if (devicesToQuery != null && devicesToQuery.Any())
                    {
                        installedApplications = installedApplications.Union(query);
                    }
                    else
                    {
                        installedApplications = query;
                    }
                }
            }
            if (installedApplications != null)
            {
                // Rows are ordered by device name before projection.
                installedApplications = installedApplications.AsNoTracking().OrderBy(x => x.Device.Name);
            }
            var installedApplicationForDeviceDto = installedApplications.ProjectTo<InstalledApplicationForDeviceDto>(_mapper.ConfigurationProvider);
            var result = await DataTableQuery.ExecuteAsync(this, installedApplicationForDeviceDto, x => x);
            return Ok(result);
        }
        // The name filter uses the trimmed text and matches any application whose name contains
        // it.
        installedApplication =installedApplication.Trim();

        var src= _context.InstalledApplications.Include(x => x.Device).ThenInclude(t => t.Agents).AsQueryable();

        if (!string.IsNullOrEmpty(installedApplication))
        {
            src = src.Where(x => x.Name.Contains(installedApplication));
        }
        if (!userHelperResponse.IsAdmin&&!userHelperResponse.IsPermitted)
        {
            var groupGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            var whereExpression = ExpressionHelper.InstalledApplicationCreateWhereExpressionForGroupId(_context, groupGroupIds, user?.Culture);
            if (whereExpression != null)
            {
                src = src.Where(whereExpression);
            }
        }
        // The patch filter is applied after projection, to the DTO's IsPatchNeeded field.
        var id = src.AsNoTracking().ProjectTo<InstalledApplicationForDeviceDto>(_mapper.ConfigurationProvider);

        if (reportType == ReportTypeFlag.PatchNeededApplications)
        {
            id = id.Where(x => x.IsPatchNeeded);
        }
        var queryResult = await DataTableQuery.ExecuteAsync(this, id, x => x);
        return Ok(queryResult);
    }
}
