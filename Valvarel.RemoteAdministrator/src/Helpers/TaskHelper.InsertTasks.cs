/*
 * Turns one task submission into a set of agent ids and hands them to InsertTaskInternal, which
 * does the insertion. InsertTasks takes at most one targeting mode from the submission, tried in a
 * fixed order: quarantine, all-in-group, a single device, a single agent, a device selection, then
 * a group id. If none applies, it returns without inserting anything. Each mode resolves agents
 * through the shared ValvarelDbContext and, unless the caller passes isPermitted, checks GroupTask
 * permission on the owning group through UserHelper.IsUserHasPermissionOnGroup. Failures surface
 * as plain exceptions whose message is a short code such as NotFound, UnProcessableEntity or
 * PermissionError.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Graphs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static partial class TaskHelper
    {
        /// <summary>
        /// Passing isPermitted as true skips every group permission check below, so user is then
        /// only carried along. The local arrays named deviceIds hold agent ids, not device ids, in
        /// every branch. Exceptions are thrown before InsertTaskInternal is reached, so a rejected
        /// submission inserts nothing.
        /// </summary>
        public static async Task InsertTasks(ValvarelDbContext dbContext, User user, HttpRequest request, TaskSubmissionDto taskSubmissionDto, bool isPermitted = false)
        {
            // Install and uninstall tasks first need some agent to exist. After this check they
            // still fall through to the targeting chain below, like any other type.
            if (taskSubmissionDto.Type == AgentTaskType.InstallEndpoint || taskSubmissionDto.Type == AgentTaskType.Uninstallation || taskSubmissionDto.Type == AgentTaskType.ForceUninstallation)
            {
                // The match succeeds if either AgentId or DeviceId fits, so a submission with only
                // a DeviceId passes when that device has any agent.
                var agent = await dbContext.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.AgentId || x.DeviceId == taskSubmissionDto.DeviceId);

                if (agent == null)
                {
                    // This is the only place that reports NotFound; every other lookup failure
                    // below uses UnProcessableEntity.
                    throw new Exception("NotFound");
                }
            }

            // Quarantine is checked before IsAllSelected, DeviceId and the rest, so a quarantine
            // task always targets exactly the single agent named by AgentId, whatever else the
            // submission carries.
            if (taskSubmissionDto.Type == AgentTaskType.Quarantine)
            {
                // QuarantineId must be present and non-empty, because its Value is read in the
                // lookup below.
                if (taskSubmissionDto.QuarantineId == null || taskSubmissionDto.QuarantineId == Guid.Empty)
                {
                    throw new Exception("UnProcessableEntity");
                }

                // The quarantine id must name an existing file scan log entry; the entry itself is
                // used only for this existence check.
                var fileLog = await dbContext.FileScanLogEntries.FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.QuarantineId.Value);

                if (fileLog == null)
                {
                    throw new Exception("UnProcessableEntity");
                }

                if (taskSubmissionDto.AgentId == null || taskSubmissionDto.AgentId == Guid.Empty)
                {
                    throw new Exception("UnProcessableEntity");
                }

                // The agent is loaded with its Device because the permission check needs the
                // device's GroupId.
                var agent = await dbContext.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.AgentId.Value);

                if (agent?.Device == null)
                {
                    throw new Exception("UnProcessableEntity");
                }

                if (!isPermitted)
                {
                    // A non-empty Message from the permission helper is rethrown as the exception
                    // text. Otherwise a false IsAdmin gives PermissionError. The same two-step
                    // pattern repeats in the branches below.
                    var userHelperResponse = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, agent.Device.GroupId, null, GroupPermissionType.GroupTask);

                    if (!string.IsNullOrEmpty(userHelperResponse.Message))
                    {
                        throw new Exception(userHelperResponse.Message);
                    }
                    if (userHelperResponse.IsAdmin == false)
                    {
                        throw new Exception("PermissionError");
                    }
                }

                // The agent's own Id is the one target, so the array holds exactly one element.
                var deviceIds = new[] { agent.Id };

                if (deviceIds.Length == 0)
                {
                    throw new Exception("UnProcessableEntity");
                }

                await InsertTaskInternal(dbContext, request, taskSubmissionDto, deviceIds);
            }
            else if (taskSubmissionDto.IsAllSelected)
            {
                if (!isPermitted)
                {
                    var userHelperResponse = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, taskSubmissionDto.GroupId, null, GroupPermissionType.GroupTask);

                    if (!string.IsNullOrEmpty(userHelperResponse.Message))
                    {
                        throw new Exception(userHelperResponse.Message);
                    }
                    if (userHelperResponse.IsAdmin == false)
                    {
                        throw new Exception("PermissionError");
                    }
                }

                var deviceIds = new List<Guid>();

                // The root group identifier stands for the whole fleet, so every agent in the
                // database is targeted without any group filter.
                if (taskSubmissionDto.GroupId == GroupIdentifiers.Root)
                {
                    deviceIds = await dbContext.Agents.Select(x => x.Id).ToListAsync();
                }
                else
                {
                    // If the group does not exist, deviceIds stays empty and the count check below
                    // turns that into UnProcessableEntity.
                    var nodeGroup = await dbContext.Groups.FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.GroupId);

                    if (nodeGroup != null)
                    {
                        // SelectMany flattens each device into one row per agent. A device in the
                        // group with no agents contributes nothing.
                        var deviceIdsQuery = dbContext.Devices
                            .Where(x => x.GroupId == nodeGroup.Id)
                            .SelectMany(device => device.Agents, (device, agent) => agent.Id);

                        deviceIds = await deviceIdsQuery.ToListAsync();
                    }
                }

                if (deviceIds.Count == 0)
                {
                    throw new Exception("UnProcessableEntity");
                }

                await InsertTaskInternal(dbContext, request, taskSubmissionDto, deviceIds.ToArray());
            }
            else if (taskSubmissionDto.DeviceId != null)
            {
                // A present but empty Guid is rejected rather than treated as absent.
                if (taskSubmissionDto.DeviceId == Guid.Empty)
                {
                    throw new Exception("UnProcessableEntity");
                }

                // Agents are included so they can be read from memory after the permission check,
                // without a second query.
                var device = await dbContext.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.DeviceId);

                if (device == null)
                {
                    throw new Exception("UnProcessableEntity");
                }

                if (!isPermitted)
                {
                    var userHelperResponse = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, device.GroupId, null, GroupPermissionType.GroupTask);

                    if (!string.IsNullOrEmpty(userHelperResponse.Message))
                    {
                        throw new Exception(userHelperResponse.Message);
                    }
                    if (userHelperResponse.IsAdmin == false)
                    {
                        throw new Exception("PermissionError");
                    }
                }

                // A device that exists but has no agents yields an empty array and is rejected
                // just below.
                var deviceIds = device.Agents.Select(x => x.Id).ToArray();

                if (deviceIds.Length == 0)
                {
                    throw new Exception("UnProcessableEntity");
                }

                await InsertTaskInternal(dbContext, request, taskSubmissionDto, deviceIds);
            }
            else if (taskSubmissionDto.AgentId != null)
            {
                // The agent must exist and have a Device, because permission is checked on that
                // device's group.
                var agent = await dbContext.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.AgentId);

                if (agent?.Device == null)
                {
                    throw new Exception("UnProcessableEntity");
                }

                if (!isPermitted)
                {
                    var userHelperResponse = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, agent.Device.GroupId, null, GroupPermissionType.GroupTask);

                    if (!string.IsNullOrEmpty(userHelperResponse.Message))
                    {
                        throw new Exception(userHelperResponse.Message);
                    }
                    if (userHelperResponse.IsAdmin == false)
                    {
                        throw new Exception("PermissionError");
                    }
                }

                // The requested AgentId is used directly; it equals agent.Id because the lookup
                // matched on it.
                var deviceIds = new[] { taskSubmissionDto.AgentId.Value };

                if (deviceIds.Length == 0)
                {
                    throw new Exception("UnProcessableEntity");
                }

                await InsertTaskInternal(dbContext, request, taskSubmissionDto, deviceIds);
            }
            else if (taskSubmissionDto.SelectedDevices.Count > 0)
            {
                var deviceIds = new List<Guid>();

                foreach (var selectedDevice in taskSubmissionDto.SelectedDevices)
                {
                    // Any exception from the lookup or the permission call inside this block is
                    // replaced by UnProcessableEntity, and the original message is discarded.
                    try
                    {
                        var device = await dbContext.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == selectedDevice);

                        if (device == null)
                        {
                            continue;
                        }

                        if (!isPermitted)
                        {
                            // Here only IsAdmin decides; a denied device is skipped instead of
                            // failing the whole submission.
                            var userHelperResponse = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, device.GroupId, null, GroupPermissionType.GroupTask);

                            if (!userHelperResponse.IsAdmin)
                            {
                                continue;
                            }
                        }

                        // Agents are appended without de-duplication, so a device listed twice in
                        // SelectedDevices adds its agents twice.
                        deviceIds.AddRange(device.Agents.Select(x => x.Id));
                    }
                    catch (Exception)
                    {
                        throw new Exception("UnProcessableEntity");
                    }
                }

                // Example: three selected devices where one is missing, one is denied and one has
                // no agents still leave the list empty and end here.
                if (deviceIds.Count == 0)
                {
                    throw new Exception("UnProcessableEntity");
                }

                // The collection expression spreads the list into the array that
                // InsertTaskInternal takes.
                await InsertTaskInternal(dbContext, request, taskSubmissionDto, [.. deviceIds]);
            }
            else if (taskSubmissionDto.GroupId != null)
            {
                if (!isPermitted)
                {
                    // Only IsAdmin is tested in this branch; a Message from the helper does not
                    // stop the request by itself.
                    var userHelperResponse = await UserHelper.IsUserHasPermissionOnGroup(dbContext, user, taskSubmissionDto.GroupId, null, GroupPermissionType.GroupTask);

                    if (userHelperResponse.IsAdmin == false)
                    {
                        throw new Exception("PermissionError");
                    }
                }

                // An empty GroupId counts as valid without a database lookup; any other id must
                // match an existing group.
                var exceptRoot = taskSubmissionDto.GroupId.Value == Guid.Empty;

                if (!exceptRoot)
                {
                    exceptRoot = await dbContext.Groups.AnyAsync(x => x.Id == taskSubmissionDto.GroupId.Value);
                }

                if (!exceptRoot)
                {
                    throw new Exception("UnProcessableEntity");
                }

                var deviceIds = new Guid[] { };

                // An empty GroupId targets every agent, like the root identifier in the
                // all-selected branch.
                if (taskSubmissionDto.GroupId == Guid.Empty)
                {
                    deviceIds = await dbContext.Agents.Select(agent => agent.Id).ToArrayAsync();
                }
                else
                {
                    // The group is loaded again, this time as an entity, because its Type,
                    // Parameters and rule fields choose the filter.
                    var rootGroup = await dbContext.Groups.FirstOrDefaultAsync(x => x.Id == taskSubmissionDto.GroupId);

                    // A group whose type is not Normal is rule-based. Its members are computed from
                    // agent and device properties across all agents, not from group membership. A
                    // Normal group falls to the tree walk in the else branch.
                    if (rootGroup != null && rootGroup.Type != GroupType.Normal)
                    {
                        // Each row is one agent together with its device. Filters on
                        // x.Device.Agents therefore work per device: when a device matches, all of
                        // its agents are selected, not only the agent that met the condition.
                        var queryable = dbContext.Agents
                            .Include(x => x.Device)
                            .Select(x => new { x.Device, x.Id, x.State });

                        // Filters only narrow the query, so a group type or sub-type that adds no
                        // filter targets every agent in the database.
                        switch (rootGroup.Type)
                        {
                            case GroupType.WindowsMachines:
                                queryable = queryable.Where(x => x.Device.PlatformType == DevicePlatform.Windows);
                                break;

                            case GroupType.LinuxMachines:
                                queryable = queryable.Where(x => x.Device.PlatformType == DevicePlatform.Linux);
                                break;

                            case GroupType.MacOSMachines:
                                queryable = queryable.Where(x => x.Device.PlatformType == DevicePlatform.MacOS);
                                break;

                            case GroupType.AndroidDevices:
                                queryable = queryable.Where(x => x.Device.PlatformType == DevicePlatform.Android);
                                break;

                            case GroupType.IOSDevices:
                                queryable = queryable.Where(x => x.Device.PlatformType == DevicePlatform.Ios);
                                break;

                            case GroupType.NotUpToData:
                                queryable = queryable.Where(x => x.State == AgentState.UpdateNeeded);
                                break;

                            case GroupType.NeedWindowsUpdate:
                                // Keeps devices that have at least one Windows update record
                                // linked back to the same device.
                                queryable = queryable.Where(x => x.Device.WindowsUpdates != null && x.Device.WindowsUpdates.Any(d => d.DeviceId == x.Device.Id));
                                break;

                            case GroupType.OperatingSystem:

                                // Parameters holds JSON for the group's rule. If it deserializes
                                // to null, no filter is added and all agents are kept.
                                var operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(rootGroup.Parameters);

                                if (operatingSystemDetailWithGroup != null)
                                {
                                    // ConvertOperatingSystem yields a platform and an optional
                                    // platform name. An empty name reduces the filter to the
                                    // platform alone.
                                    var value = PlatformInfo.ConvertOperatingSystem(operatingSystemDetailWithGroup.OperatingSystemType);

                                    if (value.Platform == Models.DevicePlatform.Windows)
                                    {
                                        // For Windows, the name is matched as a case-insensitive
                                        // substring of PlatformVersion. Example: the name "server"
                                        // matches a version text containing "Server".
                                        queryable = queryable
                                            .Where(x => x.Device.PlatformType == value.Platform &&
                                                        (string.IsNullOrEmpty(value.PlatformName) ? true : x.Device.PlatformVersion.ToLower().Contains(value.PlatformName.ToLower())));
                                    }
                                    else
                                    {
                                        // For other platforms, the name must equal PlatformName
                                        // exactly.
                                        queryable = queryable
                                            .Where(x => x.Device.PlatformType == value.Platform &&
                                                        (string.IsNullOrEmpty(value.PlatformName) ? true : x.Device.PlatformName.Equals(value.PlatformName)));
                                    }

                                    if (!string.IsNullOrEmpty(operatingSystemDetailWithGroup.OsVersion))
                                    {
                                        // When OsVersion is given, it further requires
                                        // PlatformVersion to equal it exactly, on top of the
                                        // platform filter above.
                                        queryable = queryable.Where(x => x.Device.PlatformVersion.Equals(operatingSystemDetailWithGroup.OsVersion));
                                    }
                                }

                                break;

                            case GroupType.Hostname:

                                // Hostname groups reuse the operating system parameter type and
                                // read only its Hostname field.
                                operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(rootGroup.Parameters);

                                if (operatingSystemDetailWithGroup != null)
                                {
                                    // Matches device identifiers of type FullyQualifiedDomainName whose
                                    // value contains the group's Hostname as a substring.
                                    queryable = queryable.Where(x => x.Device.DeviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName && x.Value.Contains(operatingSystemDetailWithGroup.Hostname)));
                                }

                                break;

                            case GroupType.AgentVersion:

                                // Keeps devices where any agent reports an AntivirusEngineVersion
                                // equal to the configured version.
                                var agentVersionForGroup = JsonConvert.DeserializeObject<AgentVersionForGroup>(rootGroup.Parameters);

                                if (agentVersionForGroup.AgentVersion != null)
                                {
                                    queryable = queryable
                                        .Where(x => x.Device.Agents.Any(t => t.AntivirusEngineVersion == agentVersionForGroup.AgentVersion));
                                }

                                break;

                            case GroupType.LinuxVersion:

                                var linuxVersionForGroup = JsonConvert.DeserializeObject<LinuxVersionForGroup>(rootGroup.Parameters);

                                // Keeps only devices whose PlatformType is Linux and whose
                                // PlatformVersion contains the given text.
                                if (linuxVersionForGroup.LinuxVersion != null)
                                {
                                    queryable = queryable
                                        .Where(x => x.Device.PlatformType == DevicePlatform.Linux && x.Device.PlatformVersion.Contains(linuxVersionForGroup.LinuxVersion));
                                }

                                break;

                            case GroupType.SystemComponents:
                                {

                                    // The first three component cases share one rule. The device
                                    // has at least one agent, not all of its agents are of type Agent
                                    // or AndroidAntivirus, and some agent has the named flag false.
                                    // An unmatched component type leaves the query unfiltered.
                                    switch (rootGroup.SystemComponentsType)
                                    {
                                        case SystemComponentsType.InternetProtectionDisabled:
                                            queryable = queryable
                                                .Where(x => x.Device.Agents.Any() &&
                                                            !x.Device.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.AndroidAntivirus) &&
                                                            x.Device.Agents.Any(y => y.IsWebProtectionEnabled == false));
                                            break;

                                        case SystemComponentsType.EmailProtectionDisabled:
                                            queryable = queryable
                                                .Where(x => x.Device.Agents.Any() &&
                                                            !x.Device.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.AndroidAntivirus) &&
                                                            x.Device.Agents.Any(y => y.IsEmailProtectionEnabled == false));
                                            break;

                                        case SystemComponentsType.RealtimeProtectionDisabled:
                                            queryable = queryable
                                                .Where(x => x.Device.Agents.Any() &&
                                                            !x.Device.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.AndroidAntivirus) &&
                                                            x.Device.Agents.Any(y => y.IsRealtimeProtectionEnabled == false));
                                            break;

                                        // Matches devices with no agents, devices whose agents are
                                        // all of type Agent, or devices where any agent is in state
                                        // Suspended.
                                        case SystemComponentsType.DeviceProtectionDisabled:
                                            queryable = queryable
                                                .Where(x => !x.Device.Agents.Any() ||
                                                            x.Device.Agents.All(y => y.Type == AgentType.Agent) ||
                                                            x.Device.Agents.Any(y => y.State == AgentState.Suspended));
                                            break;

                                        case SystemComponentsType.FirewallDisabled:

                                            // The threshold is a version string built from a
                                            // configured build number. The comparison below is
                                            // ordinal, character by character, not numeric.
                                            var versionNumber = $"1.0.0.{GeneralVariables.MinAppVersionForFirewallActive}";

                                            queryable = queryable
                                                .Where(x => x.Device.Agents.Any() &&
                                                            !x.Device.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.AndroidAntivirus) &&
                                                            x.Device.Agents.Any(y => y.IsPersonalFirewallActive == false &&
                                                                                     string.CompareOrdinal(y.AntivirusEngineVersion, versionNumber) >= 0));
                                            break;
                                    }

                                    break;
                                }

                            case GroupType.RiskLevel:
                                // Each risk case keeps devices through their agents. Levels not
                                // listed fall to default and leave the query unfiltered.
                                switch (rootGroup.RiskLevel)
                                {
                                    case RiskLevel.NoRisk:
                                        // No risk also matches devices that have only type Agent
                                        // agents, or no agents at all.
                                        queryable = queryable
                                            .Where(x => !x.Device.Agents.Any(a => a.Type != AgentType.Agent) ||
                                                        x.Device.Agents.Any(a => a.RiskLevel == RiskLevel.NoRisk));
                                        break;

                                    case RiskLevel.Medium:
                                        // Medium needs an agent that is not of type Agent and
                                        // reports Medium risk.
                                        queryable = queryable
                                            .Where(x => x.Device.Agents.Any(a => a.Type != AgentType.Agent && a.RiskLevel == RiskLevel.Medium));
                                        break;

                                    case RiskLevel.High:
                                        // High additionally requires that agent to be in the
                                        // Running state.
                                        queryable = queryable
                                            .Where(x => x.Device.Agents.Any(a => a.Type != AgentType.Agent && a.State == AgentState.Running && a.RiskLevel == RiskLevel.High));
                                        break;

                                    default:
                                        break;
                                }
                                break;

                            // Normal cannot reach this switch because of the condition above; it
                            // shares default's no-op.
                            case GroupType.Normal:
                            default:
                                break;
                        }

                        // Projects back to agent ids, so deviceIds again holds one entry per
                        // matching agent.
                        deviceIds = await queryable.Select(x => x.Id).ToArrayAsync();
                    }
                    else
                    {
                        // The full group table is loaded into memory and built into a tree, so
                        // that the target group's subgroups can be found.
                        var root = new GroupGraphBuilder().Build(await dbContext.Groups.ToArrayAsync());

                        var currentNode = taskSubmissionDto.GroupId.Value == Guid.Empty ? root : root.FindRecursive(taskSubmissionDto.GroupId.Value);

                        // The target group and all of its descendants are collected. Devices in
                        // any of them contribute all their agents.
                        var nodeArray = currentNode.DescendantsAndSelf().Select(x => x.Id).ToArray();

                        // nodeArray is an in-memory id array used inside the query, so the filter
                        // runs against the list of collected group ids.
                        var devicesQuery = dbContext.Devices
                            .Where(x => nodeArray.Contains(x.GroupId))
                            .SelectMany(device => device.Agents, (device, agent) => agent.Id);

                        deviceIds = await devicesQuery.ToArrayAsync();
                    }
                }

                // An existing group with no matching agents is still rejected, so an empty target
                // never reaches InsertTaskInternal.
                if (deviceIds.Length == 0)
                {
                    throw new Exception("UnProcessableEntity");
                }

                await InsertTaskInternal(dbContext, request, taskSubmissionDto, deviceIds);
            }
        }
    }
}
