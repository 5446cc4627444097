/*
 * Resolves a group id into the ids of the agents that belong to it, optionally narrowed to devices
 * that have one exact installed application. An empty id selects every agent, and a null id or one
 * that matches no stored group yields null. A group with a non-default type is dynamic: its type,
 * and for some types JSON parameters stored on the group, become Where clauses on an agent
 * projection that Entity Framework runs in one query. A group with the default type is static: the
 * group tree is built from all groups, and membership is every agent on a device assigned to that
 * group or to any group beneath it.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Configuration;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Graphs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class ValvarelApiController : Controller
{
	private async Task<Guid[]> GetGroupFilteredDeviceIds(Guid? groupId, InstalledApplicationInfo? installedApplicationInfo)
	{
		// A null groupId also fails the AnyAsync check, so it returns null as well.
		if (groupId != Guid.Empty && !await this._context.Groups.AnyAsync(x => x.Id == groupId))
		{
			return null;
		}

		if (groupId == Guid.Empty)
		{
			// The application filter is not applied on this path.
			return await this._context.Agents
				.Select(agent => agent.Id)
				.ToArrayAsync();
		}

		var group = await this._context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

		// The projection keeps the device, agent id and state so that any later filter can reach
		// them; nothing runs against the database until ToArrayAsync.
		var agentsQuery = this._context.Agents
			.Include(x => x.Device)
			.ThenInclude(x => x.InstalledApplications)
			.Select(x => new
			{
				x.Device,
				AgentId = x.Id,
				x.State
			});

		if (installedApplicationInfo is not null)
		{
			// An application matches only when its name, publisher and version are all equal to
			// the requested ones.
			agentsQuery = agentsQuery.Where(x =>
				x.Device.InstalledApplications.Any(
					i => i.Name == installedApplicationInfo.Name &&
					     i.Publisher == installedApplicationInfo.Publisher &&
					     i.Version == installedApplicationInfo.Version));
		}

		OperatingSystemDetailWithGroup? operatingSystemDetailWithGroup = null;
		switch (group?.Type)
		{
			case GroupType.WindowsMachines:
				agentsQuery = agentsQuery.Where(x => x.Device.PlatformType == DevicePlatform.Windows);
				break;
			case GroupType.MacOSMachines:
				agentsQuery = agentsQuery.Where(x => x.Device.PlatformType == DevicePlatform.Linux);
				break;
			case GroupType.AndroidDevices:
				agentsQuery = agentsQuery.Where(x => x.Device.PlatformType == DevicePlatform.Android);
				break;
			case GroupType.IOSDevices:
				agentsQuery = agentsQuery.Where(x => x.Device.PlatformType == DevicePlatform.Ios);
				break;
			case GroupType.ByDeviceInfoMobile:
				agentsQuery = agentsQuery.Where(x => x.Device.PlatformType == DevicePlatform.WindowsMobile);
				break;
			case GroupType.ByDeviceInfoOffline:
				agentsQuery = agentsQuery.Where(x => x.State == AgentState.Offline);
				break;
			case GroupType.ByIp:
				// Both ends of the address range are inclusive, and an empty Subnet lets a device
				// match with any adapter.
				agentsQuery = agentsQuery.Where(x =>
					x.Device.HostAddress >= group.IpFrom && x.Device.HostAddress <= group.IpTo &&
					(string.IsNullOrEmpty(group.Subnet) || x.Device.NetworkAdapters.Any(a => a.IPv4SubnetMask == group.Subnet)));
				break;
			case GroupType.NeedWindowsUpdate:
				agentsQuery = agentsQuery.Where(x =>
					x.Device.WindowsUpdates != null && x.Device.WindowsUpdates.Any(d => d.DeviceId == x.Device.Id));
				break;
			case GroupType.OperatingSystem:
				// If Parameters deserializes to null, no operating system filter is added and
				// every agent in the projection stays in the result.
				operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);
				if (operatingSystemDetailWithGroup is not null)
				{
					var platform = PlatformInfo.ConvertOperatingSystem(operatingSystemDetailWithGroup.OperatingSystemType);
					switch (platform.Platform)
					{
						case DevicePlatform.Linux:
							// For Linux, the case-insensitive PlatformName is searched for inside
							// PlatformVersion; on other platforms, PlatformName must be equal.
							agentsQuery = agentsQuery.Where(x =>
								x.Device.PlatformType == platform.Platform &&
								(string.IsNullOrEmpty(platform.PlatformName) ||
								 x.Device.PlatformVersion.ToLower().Contains(platform.PlatformName.ToLower())));
							break;
						default:
							agentsQuery = agentsQuery.Where(x =>
								x.Device.PlatformType == platform.Platform &&
								(string.IsNullOrEmpty(platform.PlatformName) || x.Device.PlatformName.Equals(platform.PlatformName)));
							break;
					}

					// A non-empty OsVersion adds an exact match on PlatformVersion on top of the
					// platform filter.
					if (!string.IsNullOrEmpty(operatingSystemDetailWithGroup.OsVersion))
					{
						agentsQuery = agentsQuery.Where(x => x.Device.PlatformVersion.Equals(operatingSystemDetailWithGroup.OsVersion));
					}
				}

				break;
			case GroupType.Hostname:
				operatingSystemDetailWithGroup = JsonConvert.DeserializeObject<OperatingSystemDetailWithGroup>(group.Parameters);

				if (operatingSystemDetailWithGroup is not null)
				{
					// Matches a device if any of its machine-name identifiers contains the
					// Hostname as a substring.
					agentsQuery = agentsQuery.Where(x => x.Device.DeviceIdentifiers
						.Any(t => t.Type == DeviceIdentifierType.MachineName && t.Value.Contains(operatingSystemDetailWithGroup.Hostname)));
				}
				break;
			case GroupType.AgentVersion:
				var agentVersionForGroup = JsonConvert.DeserializeObject<AgentVersionForGroup>(group.Parameters);
				if (agentVersionForGroup.AgentVersion != null)
				{
					agentsQuery = agentsQuery.Where(x => x.Device.Agents.Any(t => 
						t.AntivirusEngineVersion == agentVersionForGroup.AgentVersion));
				}
				break;
			case GroupType.LinuxVersion:
				var linuxVersionForGroup = JsonConvert.DeserializeObject<LinuxVersionForGroup>(group.Parameters);
				if (linuxVersionForGroup.LinuxVersion != null)
				{
					agentsQuery = agentsQuery.Where(x => x.Device.PlatformType == DevicePlatform.Linux &&
					                                     x.Device.PlatformVersion.Contains(linuxVersionForGroup.LinuxVersion));
				}
				break;
			default:
				break;
		}

		// A group whose type is the enum default gets no filter from the switch, so it falls
		// through to the tree lookup below.
		if (group is not null && group.Type != default)
		{
			return await agentsQuery.Select(x => x.AgentId).ToArrayAsync();
		}

		// All groups are loaded so that the tree can be built in memory.
		var groups = await this._context.Groups.ToArrayAsync();
		var graphBuilder = new GroupGraphBuilder();
		var rootNode = graphBuilder.Build(groups);
		var node = groupId == Guid.Empty
			? rootNode
			: rootNode.FindRecursive(groupId.Value);

		// The node's own id is included along with its descendants, so devices in subgroups are
		// counted as members of the parent.
		var nodeArray = node.DescendantsAndSelf().Select(x => x.Id).ToArray();
		if (installedApplicationInfo is not null)
		{
			// SelectMany yields one id per agent, so a device with two agents adds two ids.
			return await this._context.Devices.Where(x => nodeArray.Contains(x.GroupId))
				.Where(i => i.InstalledApplications.Any(
					x => x.Name == installedApplicationInfo.Name &&
					     x.Publisher == installedApplicationInfo.Publisher &&
					     x.Version == installedApplicationInfo.Version))
				.SelectMany(device => device.Agents, (device, x) => x.Id)
				.ToArrayAsync();
		}
		return await this._context.Devices.Where(x => nodeArray.Contains(x.GroupId))
			.SelectMany(device => device.Agents, (device, x) => x.Id)
			.ToArrayAsync();
	}
}
