/*
 * Turns a task target, given as a device group and optionally one installed application, into the
 * IDs of the agents that should receive the task. An empty group ID covers every agent the user
 * may see. A group whose type is not Manual has its members computed on the fly by a query chosen
 * by the group type. A Manual group is resolved through the group tree, where isOptionChecked
 * widens the search to the group's descendants. Permission limits come from the user's role, its
 * PermittedGroups list and UserHelper.CheckUserAdmin.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Graphs;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class TasksController : Controller
{
    /// <summary>
    /// NonAction keeps MVC from routing to this public method. The result is agent IDs, or null
    /// when a non-empty groupId names no stored group. A null groupId is not equal to Guid.Empty,
    /// so it goes through the existence check rather than the whole-estate branch.
    /// </summary>
    [NonAction]
    public async Task<Guid[]> SearchDevices(User user, Guid? groupId, bool isOptionChecked,
        InstalledApplicationInfo installedApplicationInfo)
    {
        if (groupId != Guid.Empty && !await _context.Groups.AnyAsync(x => x.Id == groupId))
        {
            return null;
        }

        // Guid.Empty means no particular group, so the whole estate is searched and the
        // installedApplicationInfo filter is not applied.
        if (groupId == Guid.Empty)
        {
            if (user.Role == UserRole.Full)
            {
                return await _context.Agents.Select(agent => agent.Id).ToArrayAsync();
            }

            // Group IDs are compared as strings on both sides, so the permitted list and the
            // device column must use the same Guid text format.
            var userPermittedGroups = user.PermittedGroups.Select(x => x.GroupId.ToString()).ToArray();

            // SelectMany yields one ID per agent: a device with two agents gives two IDs, and a
            // device with no agents gives none.
            return await _context.Devices
                .Where(x => userPermittedGroups.Contains(x.GroupId.ToString()))
                .SelectMany(device => device.Agents,
                    (device, x) => x.Id)
                .ToArrayAsync();
        }

        var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

        // Non-Manual groups store rules instead of members, so membership is computed here; Manual
        // groups fall through to the tree lookup below.
        if (group != null && group.Type != GroupType.Manual)
        {
            // The projection keeps Device and State so the filters below can test device fields
            // and agent state, while the final select takes only Id.
            var agents = _context.Agents
                .Include(x => x.Device)
                .ThenInclude(x => x.InstalledApplications)
                .Select(x => new { x.Device, x.Id, x.State });

            // All three fields must match exactly, and this filter is ANDed with whatever the
            // group type adds.
            if (installedApplicationInfo != null)
            {
                agents = agents.Where(i => i.Device.InstalledApplications.Any(x =>
                    x.Name == installedApplicationInfo.Name
                    && x.Publisher == installedApplicationInfo.Publisher
                    && x.Version == installedApplicationInfo.Version));
            }

            OperatingSystemDetailWithGroup platform = null;

            // There is no default case, so a group type not listed here is filtered only by the
            // application check and otherwise returns every agent.
            switch (group.Type)
            {
                case GroupType.Workstation:
                    agents = agents.Where(x => x.Device.PlatformType == DevicePlatform.Workstation);
                    break;
                case GroupType.Linux:
                    agents = agents.Where(x => x.Device.PlatformType == DevicePlatform.Linux);
                    break;
                case GroupType.Server:
                    agents = agents.Where(x => x.Device.PlatformType == DevicePlatform.Server);
                    break;
                case GroupType.Android:
                    agents = agents.Where(x => x.Device.PlatformType == DevicePlatform.Android);
                    break;
                case GroupType.AppleIOS:
                    agents = agents.Where(x => x.Device.PlatformType == DevicePlatform.AppleIOS);
                    break;
                case GroupType.Quarantined:
                    // This compares the agent's own State, not anything stored on the device.
                    agents = agents.Where(x => x.State == AgentState.QuarantineDetails);
                    break;
                case GroupType.Subnet:
                    // The address range is inclusive at both ends: with IpFrom 10 and IpTo 20,
                    // addresses 10 and 20 match but 21 does not. An empty Subnet skips the mask
                    // test.
                    agents = agents.Where(x =>
                        x.Device.HostAddress >= group.IpFrom
                        && x.Device.HostAddress <= group.IpTo
                        && (string.IsNullOrEmpty(group.Subnet)
                            || x.Device.NetworkAdapters.Any(a => a.IPv4SubnetMask == group.Subnet)));
                    break;
                case GroupType.WindowsUpdate:
                    agents = agents.Where(x => x.Device.WindowsUpdates != null &&
                                               x.Device.WindowsUpdates.Any(d => d.DeviceId == x.Device.Id));
                    break;
                case GroupType.OperatingSystem:
                    // Parameters holds the group's settings as JSON. If deserialization yields
                    // null, no operating-system filter is added.
                    platform = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);

                    if (platform != null)
                    {
                        var platformAndVersion = PlatformInfo.ConvertOperatingSystem(platform.OperatingSystemType);

                        // Linux distributions are matched as a case-insensitive substring of
                        // PlatformVersion, and other platforms by exact PlatformName. An empty
                        // PlatformName matches any device of that platform.
                        if (platformAndVersion.Platform == DevicePlatform.Linux)
                        {
                            agents = agents.Where(x => x.Device.PlatformType == platformAndVersion.Platform
                                && (string.IsNullOrEmpty(platformAndVersion.PlatformName)
                                    || x.Device.PlatformVersion.ToLower().Contains(platformAndVersion.PlatformName.ToLower())));
                        }
                        else
                        {
                            agents = agents.Where(x => x.Device.PlatformType == platformAndVersion.Platform
                                && (string.IsNullOrEmpty(platformAndVersion.PlatformName)
                                    || x.Device.PlatformName.Equals(platformAndVersion.PlatformName)));
                        }

                        // OsVersion narrows further by exact equality with PlatformVersion.
                        if (!string.IsNullOrEmpty(platform.OsVersion))
                        {
                            agents = agents.Where(x => x.Device.PlatformVersion.Equals(platform.OsVersion));
                        }
                    }

                    break;
                case GroupType.ComputerName:
                    // ComputerName reuses the same parameter type but reads only Hostname. For
                    // example, Hostname "web" matches identifiers "web01" and "prod-web".
                    platform = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);

                    if (platform != null)
                    {
                        agents = agents.Where(x => x.Device.DeviceIdentifiers.Any(i =>
                            i.Type == DeviceIdentifierType.HostName
                            && i.Value.Contains(platform.Hostname)));
                    }

                    break;
                case GroupType.AgentVersion:
                    var agentVersion = JsonConvert.DeserializeObject<AgentVersionForGroup>(group.Parameters);

                    // A device qualifies when any of its agents has this AntivirusEngineVersion,
                    // not only the agent whose ID is returned.
                    if (agentVersion.AgentVersion != null)
                    {
                        agents = agents.Where(x => x.Device.Agents.Any(t => t.AntivirusEngineVersion == agentVersion.AgentVersion));
                    }

                    break;
                case GroupType.LinuxVersion:
                    var linuxVersion = JsonConvert.DeserializeObject<LinuxVersionForGroup>(group.Parameters);

                    if (linuxVersion.LinuxVersion != null)
                    {
                        agents = agents.Where(x => x.Device.PlatformType == DevicePlatform.Linux
                            && x.Device.PlatformVersion.Contains(linuxVersion.LinuxVersion));
                    }

                    break;
                case GroupType.SystemComponentsState:
                    // A SystemComponentsType without a case below adds no filter.
                    switch (group.SystemComponentsType)
                    {
                        case SystemComponentsType.WebProtection:
                            // This pattern recurs for the other components: the device has agents,
                            // not all of them mobile types, and at least one agent has the
                            // component switched off.
                            agents = agents.Where(x => x.Device.Agents.Any()
                                && !x.Device.Agents.All(y => y.Type == AgentType.Mobile || y.Type == AgentType.MobileEnterprise)
                                && x.Device.Agents.Any(y => y.IsWebProtectionEnabled == false));
                            break;
                        case SystemComponentsType.EmailProtection:
                            agents = agents.Where(x => x.Device.Agents.Any()
                                && !x.Device.Agents.All(y => y.Type == AgentType.Mobile || y.Type == AgentType.MobileEnterprise)
                                && x.Device.Agents.Any(y => y.IsEmailProtectionEnabled == false));
                            break;
                        case SystemComponentsType.AntivirusState:
                            // The antivirus test is broader: no agents at all, only plain Mobile
                            // agents (MobileEnterprise is not counted here), or any disabled
                            // agent.
                            agents = agents.Where(x => !x.Device.Agents.Any()
                                || x.Device.Agents.All(y => y.Type == AgentType.Mobile)
                                || x.Device.Agents.Any(y => y.State == AgentState.Disabled));
                            break;
                        case SystemComponentsType.FirewallState:
                            // The firewall case also needs GetAgentVersion, a C# method. ToList
                            // first narrows the rows in the database, and the version test then
                            // runs in memory.
                            var collections = agents.Where(x => x.Device.Agents.Any()
                                && !x.Device.Agents.All(y => y.Type == AgentType.Mobile || y.Type == AgentType.MobileEnterprise)
                                && x.Device.Agents.Any(y => y.IsPersonalFirewallActive == false))
                                .Select(x => new { x.Id, x.Device.Agents })
                                .ToList();

                            // This returns early, bypassing the final query. The version test
                            // passes if any agent on the device is new enough, not necessarily the
                            // one whose firewall is off.
                            return collections
                                .Where(x => x.Agents.Any(y => y.GetAgentVersion() >= GeneralVariables.MinAppVersionForFirewallActive))
                                .Select(x => x.Id)
                                .ToArray();
                        case SystemComponentsType.RealtimeState:
                            agents = agents.Where(x => x.Device.Agents.Any()
                                && !x.Device.Agents.All(y => y.Type == AgentType.Mobile || y.Type == AgentType.MobileEnterprise)
                                && x.Device.Agents.Any(y => y.IsRealtimeProtectionEnabled == false));
                            break;
                    }

                    break;
                case GroupType.RiskLevel:
                    switch (group.RiskLevel)
                    {
                        case RiskLevel.Low:
                            // Low also matches devices that have no agents or only Mobile agents,
                            // because the first test is true whenever no non-Mobile agent exists.
                            agents = agents.Where(x => !x.Device.Agents.Any(a => a.Type != AgentType.Mobile)
                                || x.Device.Agents.Any(a => a.RiskLevel == RiskLevel.Low));
                            break;
                        case RiskLevel.Medium:
                            agents = agents.Where(x => x.Device.Agents.Any(a => a.Type != AgentType.Mobile && a.RiskLevel == RiskLevel.Medium));
                            break;
                        case RiskLevel.High:
                            // High additionally requires the agent to be Enabled. A risk level
                            // without a case adds no filter.
                            agents = agents.Where(x => x.Device.Agents.Any(a => a.Type != AgentType.Mobile && a.State == AgentState.Enabled && a.RiskLevel == RiskLevel.High));
                            break;
                    }

                    break;
            }

            return await agents.Select(x => x.Id).ToArrayAsync();
        }

        // For Manual groups the whole group list is loaded, built into a tree, and the target node
        // is found within it.
        var groups = await _context.Groups.ToArrayAsync();
        var root = new GroupGraphBuilder().Build(groups);
        // groupId cannot be Guid.Empty here, because that case returned earlier.
        var node = groupId != Guid.Empty ? root.FindRecursive(groupId) : root;
        // DescendantsAndSelf includes the node itself: group A with children B and C gives A, B
        // and C.
        var nodeArray = node.DescendantsAndSelf().Select(x => x.Id).ToArray();

        if (installedApplicationInfo != null)
        {
            // Permissions are checked only when descendants are included and the user is not an
            // admin. A search of the group alone is not permission-filtered.
            var checkPermissions = isOptionChecked && !UserHelper.CheckUserAdmin(_context, user.Id).Result.IsAdmin;
            var permittedGroups = checkPermissions
                ? user.PermittedGroups.Select(x => x.GroupId.ToString()).ToArray()
                : Array.Empty<string>();

            // Without isOptionChecked only devices directly in groupId count; with it, any group
            // in the subtree counts.
            return await _context.Devices
                .Where(x => (!isOptionChecked && groupId == x.GroupId)
                    || (isOptionChecked && nodeArray.Contains(x.GroupId)))
                .Where(x => !checkPermissions || permittedGroups.Contains(x.GroupId.ToString()))
                .Where(i => i.InstalledApplications.Any(x =>
                    x.Name == installedApplicationInfo.Name
                    && x.Publisher == installedApplicationInfo.Publisher
                    && x.Version == installedApplicationInfo.Version))
                .SelectMany(device => device.Agents,
                    (device, x) => x.Id)
                .ToArrayAsync();
        }

        // Searching the group alone returns all its agents with no permission check.
        if (!isOptionChecked)
        {
            return await _context.Devices
                .Where(x => x.GroupId == groupId)
                .SelectMany(device => device.Agents,
                    (device, x) => x.Id)
                .ToArrayAsync();
        }

        // For non-admins the subtree is intersected with their permitted groups: with subtree A, B
        // and C and only B permitted, only devices in B count.
        if (!UserHelper.CheckUserAdmin(_context, user.Id).Result.IsAdmin)
        {
            var userPermittedGroups = user.PermittedGroups.Select(x => x.GroupId.ToString()).ToArray();

            return await _context.Devices
                .Where(x => nodeArray.Contains(x.GroupId) && userPermittedGroups.Contains(x.GroupId.ToString()))
                .SelectMany(device => device.Agents,
                    (device, x) => x.Id)
                .ToArrayAsync();
        }

        // Admins get every agent in the subtree.
        return await _context.Devices
            .Where(x => nodeArray.Contains(x.GroupId))
            .SelectMany(device => device.Agents,
                (device, x) => x.Id)
            .ToArrayAsync();
    }
}
