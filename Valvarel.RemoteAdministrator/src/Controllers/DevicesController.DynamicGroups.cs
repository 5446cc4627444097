/*
 * Works out which device IDs belong to a group, for groups whose membership is computed from
 * device data rather than stored. A single private method loads the group by ID and switches on
 * its type. Most cases are database queries over the shared `_context` that return only device
 * IDs, and the system-component checks run in memory. A group that is missing or of type `Unknown`
 * falls back to the devices whose own `GroupId` points at it.
 */
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class DevicesController : Controller
    {
        /// <summary>
        /// Returns the IDs of devices in the group. A missing group or one of type `Unknown` takes
        /// the stored-membership query at the end. Every other group type returns from the switch,
        /// so a type with no case here yields an empty list rather than stored members.
        /// </summary>
        private async Task<List<System.Guid>> GetDynamicGroupDevices(System.Guid groupId)
        {
            // Null when no group has this ID; the check below then sends control past the switch.
            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);
            if (group != null && group.Type != GroupType.Unknown)
            {
                switch (group.Type)
                {
                    case GroupType.MacOS:
                        return await _context.Devices.Where(x => x.PlatformType == DevicePlatform.MacOS)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();

                    case GroupType.Linux:
                        return await _context.Devices.Where(x => x.PlatformType == DevicePlatform.Linux)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();

                    case GroupType.Android:
                        return await _context.Devices.Where(x => x.PlatformType == DevicePlatform.Android)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();

                    case GroupType.Windows:
                        return await _context.Devices.Where(x => x.PlatformType == DevicePlatform.WindowsComputer)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();

                    case GroupType.iOS:
                        return await _context.Devices.Where(x => x.PlatformType == DevicePlatform.Ios)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();

                    // Members are devices with at least one agent in the `Protecting` state.
                    case GroupType.Versionn:
                        return await _context.Devices.Include(x => x.Agents)
                                                        .Where(x => x.Agents
                                                            .Any(t => t.State == AgentState.Protecting))
                                                        .Select(x => x.Id)
                                                        .ToListAsync();
                    // Bounds are inclusive: an agent whose `HostAddress` equals `IpFrom` or `IpTo`
                    // matches. An empty `Subnet` skips the mask test. Otherwise the device also
                    // needs a network adapter whose `IPv4SubnetMask` equals `Subnet` exactly.
                    case GroupType.IpRange:
                        return await _context.Devices.Include(x => x.Agents).Where(x => x.Agents
                                                                                        .Any(a => a.HostAddress >= group.IpFrom && a.HostAddress <= group.IpTo && (string.IsNullOrEmpty(group.Subnet) ? true : x.NetworkAdapters.Any(y => y.IPv4SubnetMask == group.Subnet)))).Select(x => x.Id).ToListAsync();

                    // A device qualifies when it has any `WindowsUpdates` row whose `DeviceId`
                    // equals its own ID.
                    case GroupType.NotUpdatedSystem:
                        return await _context.Devices.Where(x => x.WindowsUpdates.Any(a => a.DeviceId == x.Id))
                                                        .Select(x => x.Id).ToListAsync();

                    case GroupType.OperatingSystem:
                        {
                            // `Parameters` holds JSON for `OperatingSystemDetailWithGroup`; a null
                            // result leaves the list empty.
                            var operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);

                            var result = new List<Guid>();
                            if (operatingSystemDetailWithGroup != null)
                            {
                                // `ConvertOperatingSystem` supplies both the platform to match and
                                // an optional platform name that narrows the match.
                                var os = PlatformInfo.ConvertOperatingSystem(operatingSystemDetailWithGroup.OperatingSystemType);

                                // Linux devices are matched on their version string rather than
                                // their platform name. The name must appear inside
                                // `PlatformVersion`, with both sides lower-cased first. For
                                // example, the name "Ubuntu" matches the version "ubuntu 22.04".
                                if (os.Platform == DevicePlatform.Linux)
                                {

                                    result = await _context.Devices.Where(x => x.PlatformType == (DevicePlatform)os.Platform &&
                                                                                                (String.IsNullOrEmpty(os.PlatformName) ? true : x.PlatformVersion.ToLower().Contains(os.PlatformName.ToLower()))
                                                                                                )
                                                                                            .Select(x => x.Id).ToListAsync();

                                }
                                else
                                {
                                    // On other platforms the name must equal the device's
                                    // `PlatformName` exactly; an empty name matches every device
                                    // on the platform.
                                    result = await _context.Devices.Where(x => x.PlatformType == (DevicePlatform)os.Platform && ((String.IsNullOrEmpty(os.PlatformName) ? true : x.PlatformName.Equals(os.PlatformName)))).Select(x => x.Id).ToListAsync();
                                }

                                // A non-empty `OsVersion` replaces the list built above with a new
                                // query. Its only condition is an exact `PlatformVersion` match,
                                // so the platform filter does not carry over.
                                if (!string.IsNullOrEmpty(operatingSystemDetailWithGroup.OsVersion))
                                    result = await _context.Devices.Where(x => x.PlatformVersion.Equals(operatingSystemDetailWithGroup.OsVersion)).Select(x => x.Id).ToListAsync();

                            }

                            return result;
                        }
                    case GroupType.OperatingSystemTypeAndName:
                        {
                            // Only `Hostname` from the parameters is used here. When
                            // deserialization gives null, the group has no members.
                            var operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);
                            if (operatingSystemDetailWithGroup != null)
                            {
                                // A device matches when one of its `ComputerName` identifiers
                                // contains `Hostname` as a substring.
                                return await _context.Devices.Where(x => x.DeviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.ComputerName && x.Value.Contains(operatingSystemDetailWithGroup.Hostname)))
                                                                .Select(x => x.Id).ToListAsync();
                            }
                            else
                            {
                                return new List<Guid>();
                            }
                        }
                    case GroupType.AgentVersion:
                        {
                            // The parameters give a version that is compared with each agent's
                            // `AntivirusEngineVersion`. A null version gives an empty list.
                            var agentVersionForGroup = JsonConvert.DeserializeObject<AgentVersionForGroup>(group.Parameters);
                            if (agentVersionForGroup.AgentVersion != null)
                                return await _context.Devices.Include(x => x.Agents).Where(x => x.Agents
                                                                        .Any(t => t.AntivirusEngineVersion == agentVersionForGroup.AgentVersion))
                                                                        .Select(x => x.Id).ToListAsync();
                            else
                                return new List<Guid>();
                        }
                    case GroupType.LinuxVersion:
                        {
                            // Members are Linux devices whose `PlatformVersion` contains the given
                            // text.
                            var linuxVersionForGroup = JsonConvert.DeserializeObject<LinuxVersionForGroup>(group.Parameters);
                            if (linuxVersionForGroup.LinuxVersion != null)
                                return await _context.Devices.Where(x => x.PlatformType == DevicePlatform.Linux && x.PlatformVersion.Contains(linuxVersionForGroup.LinuxVersion))
                                                            .Select(x => x.Id).ToListAsync();
                            else
                                return new List<Guid>();
                        }

                    case GroupType.SystemComponents:
                        {
                            // Every device and its agents is loaded, and the component checks
                            // below run in memory rather than in the database.
                            var devices = await _context.Devices.Include(x => x.Agents).ToListAsync();
                            switch (group.SystemComponentsType)
                            {
                                case SystemComponentsType.WebProtection:
                                    return devices.Where(x =>
                                    {
                                        // A device qualifies when at least one agent is neither a
                                        // push-notification receiver nor a third-party engine. It
                                        // also needs any agent with web protection off, and that
                                        // agent can be a different one. For example, agents
                                        // {ThirdPartyAntivirusEngine} alone are excluded.
                                        if (x.Agents.Any())
                                        {
                                            return !(x.Agents.All(y => y.Type == AgentType.PushNotificationReceiver || y.Type == AgentType.ThirdPartyAntivirusEngine)) && x.Agents.Any(y => !y.IsWebProtectionEnabled);
                                        }
                                        // Devices with no agents are left out.
                                        return false;
                                    }).Select(x => x.Id).ToList();

                                case SystemComponentsType.EmailProtection:
                                    return devices.Where(x =>
                                    {
                                        // Same rule as web protection, applied to the email
                                        // protection flag.
                                        if (x.Agents.Any())
                                        {
                                            return !(x.Agents.All(y => y.Type == AgentType.PushNotificationReceiver || y.Type == AgentType.ThirdPartyAntivirusEngine)) && x.Agents.Any(y => !y.IsEmailProtectionEnabled);
                                        }
                                        return false;
                                    }).Select(x => x.Id).ToList();

                                case SystemComponentsType.AgentUpdates:
                                    return devices.Where(x =>
                                    {
                                        if (x.Agents.Any())
                                        {
                                            // Only push-notification receivers are discounted
                                            // here; third-party engines count. The device needs an
                                            // agent in `UpdateNeeded`.
                                            return !(x.Agents.All(y => y.Type == AgentType.PushNotificationReceiver)) && x.Agents.Any(y => y.State == AgentState.UpdateNeeded);
                                        }
                                        // Unlike the other component checks, a device with no
                                        // agents at all is included.
                                        return true;
                                    }).Select(x => x.Id).ToList();

                                case SystemComponentsType.PersonalFirewall:
                                    // First pass: devices with an eligible agent and any agent
                                    // whose personal firewall is inactive.
                                    var deviceListComputers = devices.Where(x =>
                                    {
                                        if (x.Agents.Any())
                                        {
                                            return !(x.Agents.All(y => y.Type == AgentType.PushNotificationReceiver || y.Type == AgentType.ThirdPartyAntivirusEngine)) && x.Agents.Any(y => !y.IsPersonalFirewallActive);
                                        }
                                        return false;
                                    }).ToList();

                                    // Second pass keeps devices where some agent's version is at
                                    // least `MinAppVersionForFirewallActive`. That agent need not
                                    // be the one whose firewall is inactive.
                                    return deviceListComputers.Where(x => x.Agents.Any(y => DevicesModelHelper.GetAgentVersion(y) >= GeneralVariables.MinAppVersionForFirewallActive)).Select(x => x.Id).ToList();

                                case SystemComponentsType.RealtimeProtection:
                                    return devices.Where(x =>
                                    {
                                        // Same rule as web protection, applied to the realtime
                                        // protection flag.
                                        if (x.Agents.Any())
                                        {
                                            return !(x.Agents.All(y => y.Type == AgentType.PushNotificationReceiver || y.Type == AgentType.ThirdPartyAntivirusEngine)) && x.Agents.Any(y => !y.IsRealtimeProtectionEnabled);
                                        }
                                        return false;
                                    }).Select(x => x.Id).ToList();

                                // A component type with no case here gives no members.
                                default:
                                    return new List<Guid>();
                            }
                        }

                    case GroupType.DetectedFiles:
                        // The group's own `RiskLevel` picks which agent risk level to look for;
                        // push-notification receiver agents never count.
                        switch (group.RiskLevel)
                        {
                            case RiskLevel.DfsHighRisk:
                                // High and medium risk match on the agent's `RiskLevel` alone.
                                return await _context.Devices.Where(x => x.Agents.Any(a => a.Type != AgentType.PushNotificationReceiver && a.RiskLevel == RiskLevel.DfsHighRisk))
                                                                .Select(x => x.Id)
                                                                .ToListAsync();

                            case RiskLevel.DfsMediumRisk:
                                return await _context.Devices.Where(x => x.Agents.Any(a => a.Type != AgentType.PushNotificationReceiver && a.RiskLevel == RiskLevel.DfsMediumRisk))
                                                                .Select(x => x.Id)
                                                                .ToListAsync();

                            case RiskLevel.DfsLowRisk:
                                // Low risk also requires the agent's state to be
                                // `DetectedItemFound`.
                                return await _context.Devices.Where(x => x.Agents.Any(a => a.Type != AgentType.PushNotificationReceiver && a.State == AgentState.DetectedItemFound &&
                                a.RiskLevel == RiskLevel.DfsLowRisk)).Select(x => x.Id).ToListAsync();

                            // Risk levels other than these three give an empty list.
                            default:
                                return new List<Guid>();
                        }

                    // Group types not handled above have no members; they do not fall back to
                    // stored membership.
                    default:
                        return new List<Guid>();

                }

            }
            // Stored membership: devices whose nullable `GroupId` equals the requested ID.
            return await _context.Devices.Include(x => x.Agents)
                                         .Where(x => x.GroupId == (Guid?)groupId)
                                         .Select(x => x.Id)
                                         .ToListAsync();
        }
    }
}
