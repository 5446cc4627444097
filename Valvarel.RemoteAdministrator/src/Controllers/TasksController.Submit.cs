/*
 * Accepts a task submission, works out which agents it targets and whether the signed-in user may
 * act on them, then queues the task through TaskHelper.InsertTaskInternal and writes an audit
 * entry for the outcome. The Post action first checks model state, page permission and
 * CheckUserAdmin. It then rewrites Parameters for uninstall requests and takes one target path: a
 * quarantine action on one agent, every agent under a group when all are selected, one device, one
 * agent, a list of devices, or one group. After that path, any SelectedGroups are resolved and
 * queued as a second batch with their own audit entry. For users without IsPermitted, a target
 * passes either CheckUserDynamicGroup on its device or an admin check on the owning group. Most
 * early exits write the shared auditLog with Warning or Error severity before returning.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class TasksController : Controller
    {
        // POST /api/tasks
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] TaskSubmissionDto value)
        {
            // One audit entry object is carried through the whole request. It starts in the Agent
            // domain with the caller's address, and the branches below change its domain, severity
            // and Details before writing it.
            var auditLog = new AuditLog() { AuditLogActionType = AuditLogActionType.SetTask, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Agent };
            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                // An invalid body is handed to the input-control helper together with the audit
                // entry and user, and whatever that helper returns is the response.
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            // The page permission always includes Tasks, and the switch adds a second flag for
            // task types that also belong to another page. For example, Quarantine gives Tasks |
            // Quarantine and ModifyFirewallRule gives Tasks | Firewall, while an unlisted type
            // such as DownloadFile is checked against Tasks alone.
            var pageId = PageId.Tasks;
            switch (value.Type)
            {
                case AgentTaskType.Quarantine:
                    pageId = pageId | PageId.Quarantine;
                    break;
                case AgentTaskType.UninstallInstalledApplication:
                case AgentTaskType.ConnectWifiNetwork:
                case AgentTaskType.RemoveNetworkProfile:
                case AgentTaskType.CreateWifiSsid:
                case AgentTaskType.EditWifiSsid:
                case AgentTaskType.ModifyFirewallRule:
                case AgentTaskType.RemoveFirewallRule:
                    pageId |= PageId.Firewall;
                    break;
            }

            UserHelper.CheckUserPermission(_context, user, pageId, PageId.Undefined, auditLog);

            // IsPermitted from this result is reused by every target path below. When it is true,
            // all per-device and per-group permission checks are skipped.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty Message rejects the request with a Warning audit entry and that message
            // as the 400 body.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest(checkUserAdminResponse.Message);
            }

            // Parameters are read as installed-application data only when the raw JSON text
            // contains the lowercase substring publisher. The result is also passed to
            // GetAgentIdFromGroups for selected groups further down, whatever the task type.
            InstalledApplicationInfo installedApplicationInfo = (!string.IsNullOrEmpty(value.Parameters) && value.Parameters.Contains("publisher")) ? JsonConvert.DeserializeObject<InstalledApplicationInfo>(value.Parameters) : null;
            // For an uninstall, the single application in Parameters is widened to every installed
            // copy with the same Name, Publisher and Version on any device.
            if (installedApplicationInfo != null && value.Type == AgentTaskType.UninstallInstalledApplication)
            {
                var applicationsOnAllDevices = await _context.InstalledApplications.Where(x => x.Name == installedApplicationInfo.Name && x.Publisher == installedApplicationInfo.Publisher && x.Version == installedApplicationInfo.Version).ToListAsync();
                var agentsAndApplications = new List<object>();
                // Each copy is paired with the id of its device's agent, and a device without an
                // agent yields the default Guid. Example: the application found on two devices
                // becomes [{productId:P1,agentId:A1},{productId:P2,agentId:A2}], and that array
                // replaces Parameters.
                foreach (var app in applicationsOnAllDevices)
                {
                    var agentId = _context.Agents.Where(x => x.DeviceId == app.DeviceId).Select(x => x.Id).FirstOrDefault();
                    agentsAndApplications.Add(new { productId = app.ProductId, agentId = agentId });
                }
                if (agentsAndApplications != null)
                    value.Parameters = JsonConvert.SerializeObject(agentsAndApplications);
            }

            // For file transfers and connectivity tests, an agent must exist that matches AgentId
            // or DeviceId. A miss returns 404 without an audit entry.
            if (value.Type == AgentTaskType.DownloadFile || value.Type == AgentTaskType.UploadFile || value.Type == AgentTaskType.TestAgentConnectivity)
            {
                var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == value.AgentId || x.DeviceId == value.DeviceId);
                if (agent == null)
                    return NotFound();
            }

            // Quarantine requests take only this path, even when IsAllSelected, DeviceId or
            // SelectedDevices are also set.
            if (value.Type == AgentTaskType.Quarantine)
            {
                // A missing or empty QuarantineId gives an Error audit and 422 before any lookup.
                if (!value.QuarantineId.HasValue || value.QuarantineId.Value == Guid.Empty)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return UnprocessableEntity();
                }

                // The item is either a file-scan entry found by QuarantineId or an IoC entry found
                // by the UniqueId inside Parameters. Each lookup only matches rows whose action is
                // currently Quarantine, and at least one of the two must be found.
                var quarantine = await _context.FileScanLogEntries.FirstOrDefaultAsync(x => x.Id == value.QuarantineId.Value && x.Action == ScanAction.Quarantine);
                var quarantineActionDto = JsonConvert.DeserializeObject<QuarantineActionDto>(value.Parameters);
                var ioc = await _context.IoCLogs.FirstOrDefaultAsync(x => x.UniqueId == quarantineActionDto.UniqueId && x.Action == ScanAction.Quarantine);
                if (quarantine == null && ioc == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return UnprocessableEntity();
                }

                // The agent in AgentId must exist and have a device, because the permission check
                // below needs that device and its group.
                if (!value.AgentId.HasValue || value.AgentId.Value == Guid.Empty)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return UnprocessableEntity();
                }
                var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == value.AgentId.Value);
                if (agent?.Device == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return UnprocessableEntity();
                }


                // A user without IsPermitted passes if the dynamic-group check accepts the agent's
                // device. Otherwise the device's group is checked: a Message gives 400 with that
                // message, and a non-admin result gives 400 PermissionError, both audited as
                // Warning.
                if (!checkUserAdminResponse.IsPermitted)
                {
                    var hasDynamicGroupPermission = CheckUserDynamicGroup(_context, user, agent.DeviceId);

                    if (!hasDynamicGroupPermission)
                    {
                        var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, agent.Device.GroupId);
                        if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, user);

                            return BadRequest(isUserHasPermissionOnGroup.Message);
                        }

                        if (!isUserHasPermissionOnGroup.IsAdmin)
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, user);

                            return BadRequest("PermissionError");
                        }
                    }
                }

                var agentIds = new[] { agent.Id };
                if (agentIds.Length == 0)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return UnprocessableEntity();
                }

                // Only a file-scan entry is changed. Its action becomes the SuggestedAction from
                // Parameters and is saved before the task is inserted, so the change stays even if
                // the insert then throws. A match found only in the IoC log is left as it is.
                if (quarantine != null)
                {
                    quarantine.Action = quarantineActionDto.SuggestedAction;
                    await _context.SaveChangesAsync();
                }

                // The task goes to this one agent only.
                await TaskHelper.InsertTaskInternal(_context, Request, value, agentIds);

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                // Details holds the device name, the agent type name and the task type, joined by
                // |.
                auditLog.Details = $"{agent.Device.Name}|{agent.Type.GetNameString()}|{value.Type}";

                await _context.CreateAuditLogAsync(auditLog, user);
            }
            else if (value.IsAllSelected == true)
            {
                // When all are selected, targets are resolved by group rather than by device, so
                // the audit domain becomes Group.
                auditLog.AuditLogDomain = AuditLogDomain.Group;

                var agentIds = new List<Guid>();
                // The root group stands for every agent in the system. Any other group gives the
                // agents of devices whose GroupId is exactly that group, and an unknown group
                // leaves the list empty.
                if (value.GroupId == GroupIdentifiers.Root)
                {
                    agentIds = await _context.Agents.Select(x => x.Id).ToListAsync();
                }
                else
                {
                    var nodeGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == value.GroupId);
                    if (nodeGroup != null)
                    {
                        agentIds = await _context.Devices.Where(x => x.GroupId == nodeGroup.Id).SelectMany(device => device.Agents, (device, x) => x.Id).ToListAsync();
                    }
                }

                // The dynamic-group route is tried only when DeviceId is also present and agents
                // were found, and it passes only if every distinct device behind those agents
                // passes. Example: agents on three devices, two of which pass, give false, so the
                // admin check on GroupId decides.
                if (!checkUserAdminResponse.IsPermitted)
                {
                    var hasDynamicGroupPermission = false;
                    if (value.DeviceId.HasValue && agentIds.Count > 0)
                    {
                        var targetDeviceIds = await _context.Agents.Where(x => agentIds.Contains(x.Id)).Select(x => x.DeviceId).Distinct().ToListAsync();
                        hasDynamicGroupPermission = targetDeviceIds.Count > 0 && targetDeviceIds.All(deviceId => CheckUserDynamicGroup(_context, user, deviceId));
                    }

                    if (!hasDynamicGroupPermission)
                    {
                        var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, value.GroupId);
                        if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, user);

                            return BadRequest(isUserHasPermissionOnGroup.Message);
                        }

                        if (!isUserHasPermissionOnGroup.IsAdmin)
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, user);

                            return BadRequest("PermissionError");
                        }
                    }
                }

                // The empty-list case is tested after the permission check, so a caller without
                // permission gets PermissionError rather than 422.
                if (agentIds.Count == 0)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return UnprocessableEntity();
                }

                await TaskHelper.InsertTaskInternal(_context, Request, value, agentIds.ToArray());

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                // Details holds only the task type here.
                auditLog.Details = $"{value.Type}";

                await _context.CreateAuditLogAsync(auditLog, user);
            }
            else
            {
                // DeviceId takes precedence over AgentId, then SelectedDevices, then GroupId; only
                // the first one present is used.
                if (value.DeviceId != null)
                {
                    auditLog.AuditLogDomain = AuditLogDomain.Device;

                    // An empty Guid is rejected before the device lookup.
                    if (value.DeviceId.Value == Guid.Empty)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }

                    // Agents are loaded with the device because the task is sent to every agent on
                    // it.
                    var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == value.DeviceId.Value);
                    if (device == null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }


                    // This follows the same two-step rule as the quarantine path, using the
                    // device's own id and its group.
                    if (!checkUserAdminResponse.IsPermitted)
                    {
                        bool hasDynamicGroupPermission = CheckUserDynamicGroup(_context, user, value.DeviceId.Value);

                        if (!hasDynamicGroupPermission)
                        {
                            var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, device.GroupId);
                            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, user);

                                return BadRequest(isUserHasPermissionOnGroup.Message);
                            }

                            if (!isUserHasPermissionOnGroup.IsAdmin)
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, user);

                                return BadRequest("PermissionError");
                            }
                        }
                    }

                    // A device with no agents cannot receive the task, so the request ends with an
                    // Error audit and 422.
                    var agents = device.Agents.Select(x => x.Id).ToArray();
                    if (agents.Length == 0)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }

                    // For EnrollCluster, Parameters is replaced by the dotnetVersion of the first
                    // HeartBeat installer for the device's platform. Windows takes any installer
                    // not flagged MacOS, and MacOS takes one flagged MacOS. Other platforms, or no
                    // matching installer, keep the submitted Parameters.
                    if (value.Type == AgentTaskType.EnrollCluster)
                    {
                        if (device.PlatformType == DevicePlatform.Windows)
                        {
                            var installerWindows = await _context.Installers.FirstOrDefaultAsync(x => x.AgentType == AgentType.HeartBeat && x.ValvarelOperatingSystem != ValvarelOperatingSystemFlag.MacOS);
                            if (installerWindows != null)
                            {
                                value.Parameters = JsonConvert.SerializeObject(new { dotnetVersion = installerWindows.DotnetVersion });
                            }
                        }
                        else if (device.PlatformType == DevicePlatform.MacOS)
                        {
                            var installerDarwin = await _context.Installers.FirstOrDefaultAsync(x => x.AgentType == AgentType.HeartBeat && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.MacOS);
                            if (installerDarwin != null)
                            {
                                value.Parameters = JsonConvert.SerializeObject(new { dotnetVersion = installerDarwin.DotnetVersion });
                            }
                        }
                    }

                    await TaskHelper.InsertTaskInternal(_context, Request, value, agents);

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    // Details holds the device name and the task type, joined by |.
                    auditLog.Details = $"{device.Name}|{value.Type}";

                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                else if (value.AgentId != null)
                {
                    auditLog.AuditLogDomain = AuditLogDomain.Agent;

                    // As in the quarantine path, the agent must exist with a device, since the
                    // device's id and group drive the permission check.
                    var agent = await _context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == value.AgentId.Value);
                    if (agent?.Device == null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }


                    if (!checkUserAdminResponse.IsPermitted)
                    {
                        var hasDynamicGroupPermission = CheckUserDynamicGroup(_context, user, agent.DeviceId);

                        if (!hasDynamicGroupPermission)
                        {
                            var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, agent.Device.GroupId);
                            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, user);

                                return BadRequest(isUserHasPermissionOnGroup.Message);
                            }

                            if (!isUserHasPermissionOnGroup.IsAdmin)
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, user);

                                return BadRequest("PermissionError");
                            }
                        }
                    }

                    // Only the named agent receives the task, not any other agent on the same
                    // device.
                    var agentIds = new[] { value.AgentId.Value };
                    if (agentIds.Length == 0)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }

                    await TaskHelper.InsertTaskInternal(_context, Request, value, agentIds);

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.Details = $"{agent.Device.Name}|{agent.Type.GetNameString()}|{value.Type}";

                    await _context.CreateAuditLogAsync(auditLog, user);
                }

                else if (value.SelectedDevices.Count > 0)
                {
                    // Each selected device is handled on its own. An unknown id is skipped
                    // silently, a device the user may not act on is skipped and flagged, and each
                    // remaining device adds its name to Details and all its agents to the targets.
                    // Unlike the single-device path, only IsAdmin is read from the group check,
                    // not Message.
                    auditLog.AuditLogDomain = AuditLogDomain.Device;

                    var auditLogValues = new List<string>();
                    var agentIds = new List<Guid>();
                    var areThereAnyUnauthorizedGroups = false;
                    foreach (var selectedDevice in value.SelectedDevices)
                    {
                        var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == selectedDevice);
                        if (device != null)
                        {
                            if (!checkUserAdminResponse.IsPermitted)
                            {
                                bool hasDynamicGroupPermission = CheckUserDynamicGroup(_context, user, selectedDevice);

                                if (!hasDynamicGroupPermission)
                                {
                                    var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, device.GroupId);
                                    if (!isUserHasPermissionOnGroup.IsAdmin)
                                    {
                                        areThereAnyUnauthorizedGroups = true;
                                        continue;
                                    }
                                }
                            }
                            auditLogValues.Add(device.Name);
                            agentIds.AddRange(device.Agents.Select(x => x.Id));
                        }
                    }

                    // If nothing was collected, a flagged unauthorized device makes the result 400
                    // PermissionError with no audit entry. Otherwise the result is an Error audit
                    // and 422.
                    if (agentIds.Count == 0)
                    {
                        if (areThereAnyUnauthorizedGroups)
                        {
                            return BadRequest("PermissionError");
                        }

                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }

                    // Example: three ids, where one is unknown, one is unauthorized and one has
                    // two agents, send the task to those two agents, and Details lists one name.
                    await TaskHelper.InsertTaskInternal(_context, Request, value, agentIds.ToArray());

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    // Details lists the device names separated by commas, followed by | and the
                    // task type.
                    auditLog.Details = $"{string.Join(",",auditLogValues)}|{value.Type}";

                    await _context.CreateAuditLogAsync(auditLog, user);
                }
                else if (value.GroupId != null)
                {
                    // Here a single unauthorized device rejects the whole request with a Warning
                    // audit and PermissionError, unlike the selected-devices path, which skips
                    // such a device.
                    auditLog.AuditLogDomain = AuditLogDomain.Group;

                    // Each device in the group is fetched again by id. For a user without
                    // IsPermitted, the device must pass either the dynamic-group check or the
                    // admin check on GroupId; the admin check uses the same GroupId for every
                    // device, so it gives the same answer each time.
                    var devices = _context.Devices.Where(x => x.GroupId == value.GroupId).ToList();
                    foreach (var selectedDevice in devices)
                    {
                        var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == selectedDevice.Id);
                        if (device != null)
                        {
                            if (!checkUserAdminResponse.IsPermitted)
                            {
                                bool hasDynamicGroupPermission = CheckUserDynamicGroup(_context, user, selectedDevice.Id);

                                if (!hasDynamicGroupPermission)
                                {
                                    var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, value.GroupId);
                                    if (!isUserHasPermissionOnGroup.IsAdmin)
                                    {
                                        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                        await _context.CreateAuditLogAsync(auditLog, user);

                                        return BadRequest("PermissionError");
                                    }
                                }
                            }
                        }
                    }

                    // The targets come from GetAgentIdFromGroups with IsOptionChecked, not from
                    // the device list above. An empty result gives an Error audit and 422.
                    var agentIdsGroups = await GetAgentIdFromGroups(user, value.GroupId, null, value.IsOptionChecked);
                    if (agentIdsGroups.Length == 0)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);

                        return UnprocessableEntity();
                    }

                    // Details uses the group's name, or an empty string when the group is not
                    // found.
                    var deviceName = _context.Groups.FirstOrDefault(x => x.Id == value.GroupId)?.Name ?? string.Empty;
                    await TaskHelper.InsertTaskInternal(_context, Request, value, agentIdsGroups);

                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    auditLog.Details = $"{deviceName}|{value.Type}";

                    await _context.CreateAuditLogAsync(auditLog, user);
                }
            }

            // This block runs after whichever path above completed, including the quarantine path.
            // A request that carries both a target and SelectedGroups therefore calls
            // InsertTaskInternal a second time for the groups.
            if (value.SelectedGroups.Count > 0)
            {
                // The group batch gets its own audit entry, copied from the shared one and moved
                // to the Group domain, so each batch is recorded separately.
                var auditLogForGroup = new AuditLog();
                ObjectCopier.CopyProperties(auditLog, auditLogForGroup);
                auditLogForGroup.AuditLogDomain = AuditLogDomain.Group;

                var agentIds = new List<Guid>();
                var auditLogValues = new List<string>();
                var areThereAnyUnauthorizedGroups = false;
                foreach (var selectedGroup in value.SelectedGroups)
                {
                    // Each group's agents are resolved using the installed-application data parsed
                    // earlier, which may be null.
                    var agentIdsGroups = await GetAgentIdFromGroups(user, selectedGroup, installedApplicationInfo);

                    // For a user without IsPermitted, the rule depends on DeviceId. With DeviceId,
                    // a group is kept if every device behind its agents passes the dynamic-group
                    // check or the user is admin of the group; any other group is skipped and
                    // flagged. Without DeviceId, the first group where the user is not admin ends
                    // the request with PermissionError, audited as Warning on the shared entry,
                    // even if a path above already inserted its task.
                    if (!checkUserAdminResponse.IsPermitted)
                    {
                        //Check the used group policy first
                        if (value.DeviceId != null)
                        {
                            var hasDynamicGroupPermission = false;
                            if (agentIdsGroups.Length > 0)
                            {
                                var groupDeviceIds = await _context.Agents.Where(x => agentIdsGroups.Contains(x.Id)).Select(x => x.DeviceId).Distinct().ToListAsync();
                                hasDynamicGroupPermission = groupDeviceIds.Count > 0 && groupDeviceIds.All(deviceId => CheckUserDynamicGroup(_context, user, deviceId));
                            }

                            if (!hasDynamicGroupPermission)
                            {
                                var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, selectedGroup);
                                if (!isUserHasPermissionOnGroup.IsAdmin)
                                {
                                    areThereAnyUnauthorizedGroups = true;
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, user, selectedGroup);
                            if (!isUserHasPermissionOnGroup.IsAdmin)
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, user);

                                return BadRequest("PermissionError");
                            }
                        }
                    }

                    // A group with no agents adds neither a name nor ids.
                    if (agentIdsGroups.Length != 0)
                    {
                        var deviceName = _context.Groups.FirstOrDefault(x => x.Id == selectedGroup)?.Name ?? string.Empty;
                        auditLogValues.Add(deviceName);
                        agentIds.AddRange(agentIdsGroups);
                    }
                }

                // An empty group result is treated as an error only when SelectedDevices is also
                // empty. In that case a flagged unauthorized group gives PermissionError with no
                // audit entry; otherwise the result is an Error audit and 400 DevicesNotFound.
                if (agentIds.Count == 0 && value.SelectedDevices.Count == 0)
                {
                    if (areThereAnyUnauthorizedGroups)
                    {
                        return BadRequest("PermissionError");
                    }

                    auditLogForGroup.AuditLogSeverity = AuditLogSeverity.Error;
                    await _context.CreateAuditLogAsync(auditLogForGroup, user);

                    return BadRequest("DevicesNotFound");
                }

                // Distinct removes agents reached through more than one group: groups A {a1,a2}
                // and B {a2,a3} give a1, a2, a3.
                await TaskHelper.InsertTaskInternal(_context, Request, value, agentIds.Distinct().ToArray());

                auditLogForGroup.AuditLogSeverity = AuditLogSeverity.Information;
                // Details on the shared entry is filled only just before a success entry is
                // written by a path above. A non-empty value therefore means that entry was
                // already written, and the copy's Id is cleared before this second entry is
                // created.
                if (!string.IsNullOrEmpty(auditLogForGroup.Details))
                {
                    auditLogForGroup.Id = Guid.Empty;
                }
                auditLogForGroup.Details = $"{string.Join(",", auditLogValues)}|{value.Type}";

                await _context.CreateAuditLogAsync(auditLogForGroup, user);
            }

            // Success returns 200 with no body; the tasks and audit entries were written by the
            // calls above.
            return Ok();
        }
    }
}
