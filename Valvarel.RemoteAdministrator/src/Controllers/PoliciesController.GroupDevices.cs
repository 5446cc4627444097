/*
 * Returns, as a data-table result, the devices that one policy reaches through one of its groups.
 * The request must carry both ids; the caller must pass the permission and admin checks; and the
 * policy must be linked to the group. A deferred device query is first narrowed to the group by
 * DevicesHelper. Dynamic groups then add a filter chosen by group type, while normal groups
 * require direct GroupId membership. Both kinds keep only devices with an agent of the type mapped
 * from the policy's product. The query is projected to DTOs, passed through CheckPolicyStatus and
 * executed by DataTableQuery.
 */
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {
        /// <summary>
        /// Lists a policy's target devices for one group, using the same filters a dynamic group
        /// applies, so the listed membership follows the group definition.
        /// </summary>
        [HttpPost("get_devices")]
        public async Task<IActionResult> GetDevices(Guid policyId, Guid groupId)
        {
            // Both ids are required; an empty Guid returns 400 before any database work.
            if (policyId == Guid.Empty || groupId == Guid.Empty)
                return BadRequest();

            User user = await this.FindAuthenticatedUserAsync(this._context);

            //Validate user permissions
            UserHelper.CheckUserPermission(this._context, user, PageId.Policies, PageId.Policies);

            //Admin check for the user
            UserHelperResponse adminCheck = await UserHelper.CheckUserAdmin(this._context, user.Id);

            // The admin check reports failure only through a non-empty Message, which becomes the
            // body of the 400 response.
            if (!string.IsNullOrEmpty(adminCheck.Message))
            {
                return BadRequest(adminCheck.Message);
            }

            // GroupPolicies is included so the link lookup below runs against the rows already
            // loaded with the policy.
            Policy policy = this._context.Policies
                             .Include(x => x.GroupPolicies)
                             .FirstOrDefault(x => x.Id == policyId);

            if (policy == null)
                return BadRequest();

            // The policy must be linked to the requested group; otherwise the request fails with
            // 400 rather than listing devices of an unrelated group.
            GroupPolicy groupPolicy = policy.GroupPolicies.FirstOrDefault(x => x.PolicyId == policyId && x.GroupId == groupId);

            if (groupPolicy == null)
                return BadRequest();

            // Identifiers and agents are included because later filters and the projection read
            // them; the query stays deferred so each filter below composes onto it.
            IQueryable<Device> devices = this._context.Devices.Include(x => x.DeviceIdentifiers).Include(x => x.Agents).AsQueryable();
            // By the lookup above, groupPolicy.GroupId equals groupId, so this narrows the query
            // to the requested group's devices.
            devices = await DevicesHelper.CheckGroupDevice(this._context, devices, groupPolicy.GroupId);

            Group selectedGroup = this._context.Groups.FirstOrDefault(x => x.Id == groupId);

            // Any group type other than Normal is evaluated by rule, through the switch, rather
            // than by stored membership.
            if(selectedGroup.Type != GroupType.Normal)
            {
                // This variable is shared by the OperatingSystem and Hostname cases, which both
                // read the group's JSON Parameters into the same contract.
                OperatingSystemDetailWithGroup operatingSystemDetailWithGroup;
                // A group type without a case here adds no type filter, and only the product
                // agent-type filter after the switch applies.
                switch (selectedGroup.Type)
                {
                    case GroupType.AndroidDevices:
                        devices = devices.Where(x => x.PlatformType == DevicePlatform.Android);
                        break;
                    case GroupType.WindowsMachines:
                        devices = devices.Where(x => x.PlatformType == DevicePlatform.Windows);
                        break;
                    case GroupType.LinuxMachines:
                        devices = devices.Where(x => x.PlatformType == DevicePlatform.Linux);
                        break;
                    case GroupType.MacOSMachines:
                        devices = devices.Where(x => x.PlatformType == DevicePlatform.MacOS);
                        break;
                    case GroupType.IOSDevices:
                        devices = devices.Where(x => x.PlatformType == DevicePlatform.Ios);
                        break;
                    case GroupType.IOAControlled:
                        devices = devices.Where(x => x.Agents.Any(t => t.State == AgentState.IOAControlled));
                        break;
                    case GroupType.IPRange:
                        // The bounds are inclusive, so an agent whose HostAddress equals IpTo is
                        // kept. An empty Subnet adds no constraint; otherwise some network adapter
                        // of the device must have exactly that IPv4 mask.
                        devices = devices.Where(a => a.Agents.Any(x =>
                              x.HostAddress >= selectedGroup.IpFrom && x.HostAddress <= selectedGroup.IpTo
                        && (string.IsNullOrEmpty(selectedGroup.Subnet) ? true : a.NetworkAdapters.Any(y => y.IPv4SubnetMask == selectedGroup.Subnet))
                        ));
                        break;
                    case GroupType.NeedWindowsUpdate:
                        // A device qualifies when at least one WindowsUpdates row points back to
                        // it.
                        devices = devices.Where(x => x.WindowsUpdates != null && x.WindowsUpdates.Any(d => d.DeviceId == x.Id ));
                        break;
                    case GroupType.OperatingSystem:
                        operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(selectedGroup.Parameters);
                        // If Parameters deserializes to null, no operating-system filter is added
                        // and the group behaves like a bare platform-agnostic group.
                        if(operatingSystemDetailWithGroup != null)
                        {
                            var platformAndVersion = PlatformInfo.ConvertOperatingSystem(operatingSystemDetailWithGroup.OperatingSystemType);
                            // For Windows, the mapped name is matched as a case-insensitive
                            // substring of PlatformVersion. For example, "server" matches "Windows
                            // Server 2019". Other platforms need an exact PlatformName match, and
                            // an empty mapped name filters by platform only.
                            if(platformAndVersion.Platform == DevicePlatform.Windows)
                            {
                                devices = devices.Where(x => x.PlatformType == platformAndVersion.Platform && (string.IsNullOrEmpty(platformAndVersion.PlatformName) ? true : x.PlatformVersion.ToLower().Contains(platformAndVersion.PlatformName.ToLower())));
                            }
                            else
                            {
                                devices = devices.Where(x => x.PlatformType == platformAndVersion.Platform && (string.IsNullOrEmpty(platformAndVersion.PlatformName) ? true : x.PlatformName.Equals(platformAndVersion.PlatformName)));
                            }

                            // When an OsVersion is given, it is applied on top of the platform
                            // filter and must equal PlatformVersion exactly.
                            if (!string.IsNullOrEmpty(operatingSystemDetailWithGroup.OsVersion))
                            {
                                devices = devices.Where(x => x.PlatformVersion.Equals(operatingSystemDetailWithGroup.OsVersion));
                            }
                        }
                        break;
                    case GroupType.Hostname:
                        operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(selectedGroup.Parameters);
                        if (operatingSystemDetailWithGroup != null)
                        {
                            // The hostname is matched as a substring of any fully qualified domain
                            // name identifier of the device.
                            devices = devices.Where(x => x.DeviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName && x.Value.Contains(operatingSystemDetailWithGroup.Hostname)));
                        }
                        break;
                    case GroupType.AgentVersion:
                        AgentVersionForGroup agentVersionForGroup = JsonConvert.DeserializeObject<AgentVersionForGroup>(selectedGroup.Parameters);
                        // The stored value is compared for equality with each agent's
                        // AntivirusEngineVersion; a device needs only one matching agent.
                        if (agentVersionForGroup.AgentVersion != null)
                        {
                            devices = devices.Where(x => x.Agents.Any(t=> t.AntivirusEngineVersion == agentVersionForGroup.AgentVersion));
                        }
                        break;
                    case GroupType.LinuxVersion:
                        LinuxVersionForGroup linuxVersionForGroup = JsonConvert.DeserializeObject<LinuxVersionForGroup>(selectedGroup.Parameters);
                        if (linuxVersionForGroup.LinuxVersion != null)
                        {
                            // The Linux version is matched as a substring of PlatformVersion, and
                            // only Linux devices are considered.
                            devices = devices.Where(x => x.PlatformType == DevicePlatform.Linux && x.PlatformVersion.Contains(linuxVersionForGroup.LinuxVersion));
                        }
                        break;
                    case GroupType.SystemComponents:
                        // A component type without a case here leaves the query unchanged.
                        switch (selectedGroup.SystemComponentsType)
                        {
                            case SystemComponentsType.InternetProtectionDisabled:
                                // The device must have at least one agent that is neither Agent
                                // nor MacAgent type. The disabled flag can come from any of its
                                // agents.
                                devices = devices.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.MacAgent) && x.Agents.Any(y => y.IsWebProtectionEnabled == false));
                                break;
                            case SystemComponentsType.EmailProtectionDisabled:
                                devices = devices.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.MacAgent) && x.Agents.Any(y => y.IsEmailProtectionEnabled == false));
                                break;
                            case SystemComponentsType.DeviceProtectionDisabled:
                                // A device counts as unprotected when it has no agents, only
                                // Agent-type agents, or any suspended agent.
                                devices = devices.Where(x => !x.Agents.Any() || x.Agents.All(y => y.Type == AgentType.Agent) || x.Agents.Any(y => y.State == AgentState.Suspended));
                                break;
                            case SystemComponentsType.FirewallDisabled:
                                // The firewall case loads the matching devices into memory, so
                                // that GetAgentVersion runs on the loaded agents. The remaining
                                // filters and the projection then operate on that list.
                                var devices2 = devices.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.MacAgent) && x.Agents.Any(y => y.IsPersonalFirewallActive == false)).ToList();

                                // A device is kept if any of its agents meets the minimum version,
                                // not necessarily the agent that reports the firewall as inactive.
                                devices = devices2.Where(x => x.Agents.Any(y => DevicesModelHelper.GetAgentVersion(y) >= GeneralVariables.MinAppVersionForFirewallActive)).AsQueryable();
                                break;
                            case SystemComponentsType.RealtimeProtectionDisabled:
                                devices = devices.Where(x => x.Agents.Any() && !x.Agents.All(y => y.Type == AgentType.Agent || y.Type == AgentType.MacAgent) && x.Agents.Any(y => y.IsRealtimeProtectionEnabled == false));
                                break;
                        }
                        break;
                    case GroupType.RiskLevel:
                        switch (selectedGroup.RiskLevel)
                        {
                            case RiskLevel.NoRisk:
                                // Keeps devices with an agent at this risk level, and devices
                                // that have no agent other than type Agent, or no agents at all.
                                devices = devices.Where(x => !x.Agents.Any(a => a.Type != AgentType.Agent) || x.Agents.Any(a => a.RiskLevel == RiskLevel.NoRisk));
                                break;
                            case RiskLevel.Medium:
                                // Medium needs an agent of a type other than Agent at that level;
                                // High additionally requires that agent to be Running.
                                devices = devices.Where(x => x.Agents.Any(a => a.Type != AgentType.Agent && a.RiskLevel == RiskLevel.Medium));
                                break;
                            case RiskLevel.High:
                                devices = devices.Where(x => x.Agents.Any(a => a.Type != AgentType.Agent && a.State == AgentState.Running && a.RiskLevel == RiskLevel.High));
                                break;
                        }
                        break;
                }

                // Agents are ordered newest first, and the first one whose type equals the type
                // ProductInfo maps from the policy's product id is picked. In effect, the filter
                // keeps devices that have an agent for the policy's product.
                devices = devices.Where(x => x.Agents.OrderByDescending(y=> y.CreationTime).FirstOrDefault(y => y.Type == ProductInfo.GetAgentType(policy.ProductId.ToString())).Type == ProductInfo.GetAgentType(policy.ProductId.ToString()));
            }
            else
            {
                // Normal groups combine the same product agent-type filter with direct membership
                // through the device's GroupId.
                devices = devices.Where(x => x.Agents.OrderByDescending(y => y.CreationTime).FirstOrDefault(y => y.Type == ProductInfo.GetAgentType(policy.ProductId.ToString())).Type == ProductInfo.GetAgentType(policy.ProductId.ToString()) && x.GroupId == groupId);
            }
            

            // The device query is projected into DeviceListDto through the mapper configuration
            // and stays deferred.
            IQueryable<DeviceListDto> query = this._mapper.ProjectTo<DeviceListDto>(devices);

            // CheckPolicyStatus receives the projected query together with the policy, and its
            // result is what gets executed.
            var deviceList = this.CheckPolicyStatus(query, policy);

            //Executes and filters
            DataTableQueryResult<DeviceListDto> result = await DataTableQuery.ExecuteAsync(this, deviceList, (z) => z);

            // Responds with 200 and the data-table result produced from the filtered list.
            return Ok(result);
        }
    }
}
