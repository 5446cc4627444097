/*
 * Narrows a device query to the devices that belong to one group. A group with a type is matched
 * by a rule fixed for that type, which tests device platform, agent state, addresses, stored
 * identifiers, or JSON parameters saved on the group. A group without a type is matched by
 * membership: a predicate is built at run time that ORs a GroupId comparison for each id that
 * GroupHelper.GetChildren returns. The rule path returns before the membership path runs, so a
 * group never gets both filters.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Reflection;


namespace Valvarel.RemoteAdministrator.Helpers
{
    public partial class DevicesHelper
    {
        public static async Task<IQueryable<Device>> DevicesWithGroupPropertiesAsync(IQueryable<Device> query, Guid? groupId, ValvarelDbContext dbContext)
        {
            // A null or empty group id skips all filtering, and the query comes back unchanged.
            if (groupId.HasValue && groupId != Guid.Empty)
            {
                OperatingSystemDetailWithGroup? operatingSystemDetailWithGroup = null;

                var group = await dbContext.Groups.FirstOrDefaultAsync(x => x.Id == groupId);
                // A group that is missing or has NoType goes on to the membership filter below.
                if (group != null && group.Type != GroupType.NoType)
                {
                    switch (group.Type)
                    {
                        case GroupType.MobileUsers:
                            query = query.Where(x => x.PlatformType == DevicePlatform.Android);
                            break;

                        case GroupType.MacUsers:
                            query = query.Where(x => x.PlatformType == DevicePlatform.MacOS);
                            break;

                        case GroupType.LinuxUsers:
                            query = query.Where(x => x.PlatformType == DevicePlatform.Linux);
                            break;

                        case GroupType.WindowsUsers:
                            query = query.Where(x => x.PlatformType == DevicePlatform.Windows);
                            break;

                        case GroupType.IosUsers:
                            query = query.Where(x => x.PlatformType == DevicePlatform.Ios);
                            break;

                        case GroupType.DisconnectedUsers:
                            query = query.Where(x => x.Agents.Any(t => t.State == AgentState.Disabled));
                            break;

                        case GroupType.IpUsers:

                            // The address range is inclusive at both ends. An empty Subnet drops
                            // the mask test. Otherwise the device also needs a network adapter
                            // whose IPv4 mask equals the group's Subnet.
                            query = query.Where(x => x.Agents.Any(t => t.HostAddress >= group.IpFrom && t.HostAddress <= group.IpTo && (String.IsNullOrEmpty(group.Subnet) ? true : x.NetworkAdapters.Any(y => y.IPv4SubnetMask == group.Subnet))));

                            break;
                        case GroupType.OutdatedUsers:
                            // A device counts as outdated when it has at least one Windows update
                            // record tied to its own id.
                            query = query.Where(x => x.WindowsUpdates.Any(a => a.DeviceId == x.Id));
                            break;
                        case GroupType.OSType:
                            // The OS rule is read from the group's JSON Parameters. If
                            // deserialization yields null, no OS filter is applied and the device
                            // query passes through.
                            operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);
                            if (operatingSystemDetailWithGroup != null)
                            {
                                var paltform = PlatformInfo.ConvertOperatingSystem(operatingSystemDetailWithGroup.OperatingSystemType);

                                // For Linux, the platform name is looked for as a case-insensitive
                                // substring of PlatformVersion. Other platforms need PlatformName
                                // to match exactly. An empty name limits the match to the platform
                                // alone.
                                if (paltform.Platform == DevicePlatform.Linux)
                                {
                                    query = query.Where(x => x.PlatformType == paltform.Platform && (String.IsNullOrEmpty(paltform.PlatformName) ? true : x.PlatformVersion.ToLower().Contains(paltform.PlatformName.ToLower())));
                                }
                                else
                                {
                                    query = query.Where(x => x.PlatformType == paltform.Platform && (String.IsNullOrEmpty(paltform.PlatformName) ? true : x.PlatformName.Equals(paltform.PlatformName)));
                                }

                            }

                            // A non-empty OsVersion adds an exact match on PlatformVersion on top
                            // of the platform filter.
                            if (operatingSystemDetailWithGroup != null && !string.IsNullOrEmpty(operatingSystemDetailWithGroup.OsVersion))
                            {
                                query = query.Where(x => x.PlatformVersion.Equals(operatingSystemDetailWithGroup.OsVersion));
                            }


                            break;
                        case GroupType.VersionType:
                            operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);
                            if (operatingSystemDetailWithGroup != null)
                            {
                                // Matches identifiers of type 4 whose value contains the Hostname
                                // from the group parameters.
                                query = query.Where(x => x.DeviceIdentifiers.Any(x => x.Type == 4 && x.Value.Contains(operatingSystemDetailWithGroup.Hostname)));
                            }

                            break;

                        case GroupType.AgentVersion:
                            var agentVersionForGroup = JsonConvert.DeserializeObject<AgentVersionForGroup>(group.Parameters);
                            if (agentVersionForGroup.AgentVersion != null)
                            {
                                // The agent version from the parameters is compared for equality
                                // with each agent's AntivirusEngineVersion.
                                query = query.Where(x => x.Agents.Any(t => t.AntivirusEngineVersion == agentVersionForGroup.AgentVersion));
                            }

                            break;

                        case GroupType.LinuxVersion:

                            var linuxVersionForGroup = JsonConvert.DeserializeObject<LinuxVersionForGroup>(group.Parameters);
                            if (linuxVersionForGroup.LinuxVersion != null)
                            {
                                // Combines the Linux platform with a substring match of the
                                // configured version, for example "22.04" inside "Ubuntu 22.04.3".
                                query = query.Where(x => x.PlatformType == DevicePlatform.Linux && x.PlatformVersion.Contains(linuxVersionForGroup.LinuxVersion));
                            }

                            break;

                        case GroupType.SystemComponentsType:
                            // A component type with no case here leaves the query unfiltered, and
                            // it is still returned without the membership filter.
                            switch (group.SystemComponentsType)
                            {
                                case SystemComponentsType.WebProtection:
                                    // The three protection checks share one pattern: the device
                                    // has agents, not all of them are Windows workstations or
                                    // servers, and at least one agent has the given protection
                                    // turned off.
                                    query = query.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.WindowsWorkstation || y.Type == AgentType.WindowsServer) && x.Agents.Any(y => y.IsWebProtectionEnabled == false));
                                    break;
                                case SystemComponentsType.EmailProtection:
                                    query = query.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.WindowsWorkstation || y.Type == AgentType.WindowsServer) && x.Agents.Any(y => y.IsEmailProtectionEnabled == false));
                                    break;
                                case SystemComponentsType.RealtimeProtection:
                                    query = query.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.WindowsWorkstation || y.Type == AgentType.WindowsServer) && x.Agents.Any(y => y.IsRealtimeProtectionEnabled == false));
                                    break;
                                case SystemComponentsType.KesInstallationError:
                                    // Matches devices with no agents, devices whose agents are all
                                    // workstations, or devices with any agent in the Problem
                                    // state.
                                    query = query.Where(x => !x.Agents.Any() || x.Agents.All(y => y.Type == AgentType.WindowsWorkstation) || x.Agents.Any(y => y.State == AgentState.Problem));
                                    break;
                                case SystemComponentsType.PersonalFirewall:
                                    // ToList runs the database part of the filter now. The version
                                    // check after it runs in memory over the loaded devices, and
                                    // AsQueryable wraps the result, so anything the caller adds
                                    // later also runs in memory.
                                    var filtredDevices = query.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.WindowsWorkstation || y.Type == AgentType.WindowsServer) && x.Agents.Any(y => y.IsPersonalFirewallActive == false)).ToList();
                                    query = filtredDevices.Where(x => x.Agents.Any(y => DevicesModelHelper.GetAgentVersion(y) >= GeneralVariables.MinAppVersionForFirewallActive)).AsQueryable();
                                    break;
                            }
                            break;

                        case GroupType.SeverityType:
                            // A risk level with no case here leaves the query unfiltered.
                            switch (group.RiskLevel)
                            {
                                case RiskLevel.Device_exposed:
                                    // A device with no agents passes the first test, because it
                                    // has no agent of another type, as does any device whose
                                    // agents are all workstations.
                                    query = query.Where(x => !x.Agents.Any(a => a.Type != AgentType.WindowsWorkstation) || x.Agents.Any(a => a.RiskLevel == RiskLevel.Device_exposed));
                                    break;
                                case RiskLevel.Critical:
                                    query = query.Where(x => x.Agents.Any(a => a.Type != AgentType.WindowsWorkstation && a.RiskLevel == RiskLevel.Critical));
                                    break;
                                case RiskLevel.Warning:
                                    // Warning needs the agent to be Enabled as well, unlike the
                                    // Critical case.
                                    query = query.Where(x => x.Agents.Any(a => a.Type != AgentType.WindowsWorkstation && a.State == AgentState.Enabled && a.RiskLevel == RiskLevel.Warning));
                                    break;
                            }
                            break;
                    }
                    return query;
                }

                // Check if device is related with group
                var childGroupsIds = await GroupHelper.GetChildren(dbContext, groupId);

                // The membership predicate is assembled as an expression tree, so the OR chain can
                // stay translatable by the query provider.
                var deviceType = typeof(Device);
                var parameter = Expression.Parameter(deviceType, "x");
                Expression filterExpressions = null;

                // Each id taken from the queue adds one OR clause. For example, ids A and B give
                // x.GroupId == A || x.GroupId == B.
                while (childGroupsIds.Count > 0)
                {
                    Guid? deviceGroupid = childGroupsIds.Dequeue();

                    // Of the public properties, only one named GroupId with type Guid?
                    // contributes, so each group id adds at most one clause.
                    foreach (var property in deviceType.GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        Expression expression = null;
                        var name = property.Name;

                        if (name == "GroupId" && property.PropertyType == typeof(Guid?))
                        {
                            expression = CreateGuidFilterExpression(parameter, name, deviceGroupid.ToString());
                        }

                        if (expression != null)
                        {
                            // The first clause starts the chain, and each later clause is joined
                            // with OrElse, which short-circuits.
                            filterExpressions = filterExpressions == null ? expression : Expression.OrElse(filterExpressions, expression);
                        }


                    }
                }


                // If the queue was empty or no property matched, no predicate exists and the query
                // is returned unfiltered.
                if (filterExpressions != null)
                {
                    // The body is wrapped in a lambda over the same parameter used inside the
                    // clauses. The cast is needed because the variable is typed as a plain
                    // Expression.
                    filterExpressions = Expression.Lambda<Func<Device, bool>>(filterExpressions, new ParameterExpression[] { parameter });
                    query = query.Where((Expression<Func<Device, bool>>)filterExpressions);
                }
            }

            // Reached when the group id was empty, or after the membership filter has been
            // applied.
            return query;
        }
    }
}
