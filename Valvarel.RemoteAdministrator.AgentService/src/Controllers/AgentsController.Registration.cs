/*
 * Handles agent registration. It looks up the device by the reported identifiers and chooses the
 * sync and check-request intervals: host defaults, replaced by a partner user's stored settings
 * when a group can be resolved from the device's group or the requested install location. When the
 * "OnlyUserRegisterDevice" setting is true it may refuse to create a new device. Otherwise it
 * reuses or creates the device and an agent of the requested type, syncs identifiers, stamps
 * address and last-seen time, computes licensing, saves, and updates Redis when Redis is in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        [HttpPost]
        public async Task<IActionResult> Register([FromBody] RegisterRequest value)
        {
            // Answers 400 for a missing body, an undefined agent type, or an empty identifier
            // list.
            if (value == null || value.Type == AgentType.Undefined || value.DeviceIdentifiers == null || value.DeviceIdentifiers.Count == 0)
                return BadRequest();

            bool isNewAgent = false;

            var device = await FindDeviceAsync(value.DeviceIdentifiers);

            var remoteSyncTimeInterval = ValvarelWebHost.RemoteSyncTimeInterval();
            var remoteCheckRequestTimeInterval = ValvarelWebHost.RemoteCheckRequestTimeInterval();

            // An existing device's group takes precedence over the requested InstallLocation; a
            // known device in group A that registers with InstallLocation B still uses A's
            // settings.
            if (device?.GroupId != null || value.InstallLocation != null)
            {
                Guid deviceGroupId = device?.GroupId ?? value.InstallLocation.Value;

                Group group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == deviceGroupId);
                if (group != null)
                {
                    if (group.UserId != null)
                    {
                        // The group's owner is the default. For groups with
                        // ResellerType.Undefined, an administrator among the group's permitted
                        // users replaces the owner if one exists.
                        Guid userId = group.UserId.Value;
                        var permitedGroupUsers = await _context.PermittedGroups
                                                        .Where(x => x.GroupId == deviceGroupId)
                                                        .Select(x => x.UserId)
                                                        .ToListAsync();

                        if (group.ResellerType == ResellerType.Undefined)
                        {
                            User user = await _context.Users.FirstOrDefaultAsync(x => permitedGroupUsers.Contains(x.Id) && x.Role == UserRole.Administrator);

                            if (user != null)
                                userId = user.Id;
                        }

                        var settingsForPartnerUser = await _context.SettingsForPartnerUser.FirstOrDefaultAsync(x => x.UserId == userId);

                        // Both intervals are overwritten together, and only when the stored JSON
                        // deserializes to a non-null object; otherwise the host defaults stay.
                        if (settingsForPartnerUser != null)
                        {
                            var partnerUserSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<SettingTypeForPartner>(settingsForPartnerUser.Value);

                            if (partnerUserSettings != null)
                            {
                                remoteSyncTimeInterval = partnerUserSettings.RequestSyncTimeInterval;
                                remoteCheckRequestTimeInterval = partnerUserSettings.RemoteCheckRequestTimeInterval;
                            }
                        }
                    }
                }
            }

            // MeetingHost and Viewer agents bypass the restriction, as does a missing or
            // non-boolean setting. It applies only when at least one LDAP-assigned group exists
            // and the install location is not one of them. In that case an unknown device gets an
            // empty AgentId and nothing is saved, while a known device continues normally.
            if (value.Type != AgentType.MeetingHost)
            {
                // This query is deferred and runs against the database in each Any call below.
                var ldapAssignedGroups = _context.Groups.Where(x => x.IsAssignedLDAPUser == true);

                Setting setting = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "OnlyUserRegisterDevice");

                if (setting != null && bool.TryParse(setting.Value, out bool OnlyUserRegisterDevice))
                {
                    if (OnlyUserRegisterDevice && value.Type != AgentType.Viewer)
                    {
                        if (ldapAssignedGroups.Any())
                        {
                            if (value.InstallLocation != null && ldapAssignedGroups.Any(x => x.Id == value.InstallLocation))
                            {
                            }
                            else
                            {
                                if (device == null)
                                    return Ok(new { AgentId = Guid.Empty, IsNewDevice = true, IsHaveLicense = true, type = 6, remoteSyncTimeInterval = remoteSyncTimeInterval, remoteCheckRequestTimeInterval = remoteCheckRequestTimeInterval });
                            }
                        }
                    }
                }
            }

            bool isNewDevice = false;

            if (device == null)
            {
                isNewDevice = true;
                device = new Device { Id = Guid.NewGuid() };
            }

            // Reuses the first agent of the requested type on the device; another agent type on
            // the same device gets its own record.
            var agent = device.Agents.FirstOrDefault(r => r.Type == value.Type);

            if (agent == null)
            {
                // A new agent is tracked right away, while a new device is only added to the
                // context further down.
                agent = new Agent { Id = Guid.NewGuid(), Type = value.Type, DeviceId = device.Id };
                await _context.Agents.AddAsync(agent);

                isNewAgent = true;
            }

            var synchronizer = new DeviceIdentifierSynchronizer(device);
            // Reconciles the reported identifiers with the device's stored ones; the device name
            // is derived from the result below.
            synchronizer.Sync(value?.DeviceIdentifiers ?? new List<DeviceIdentifierDto>(), device.DeviceIdentifiers);

            var ipAddressInt = this.GetRemoteIpAddressInt();

            var lastSeenTime = DateTime.UtcNow;

            agent.LastSeenTime = lastSeenTime;
            agent.HostAddress = ipAddressInt;
            // Takes the mask of the first adapter with an IPv4 address, or an empty string when
            // the device or such an adapter is missing.
            agent.Subnet = agent.Device?.NetworkAdapters.FirstOrDefault(x => x.IPv4Address != null)?.IPv4SubnetMask ?? "";

            device.LastSeenTime = lastSeenTime;
            device.HostAddress = ipAddressInt;
            device.OldHostAddress = this.GetRemoteIPAddress();

            if (device.Architecture == DeviceArchitecture.Undefined)
                device.Architecture = DeviceArchitecture.Other;

            device.Name = DeviceInfo.GetDeviceName(device.DeviceIdentifiers);

            // Only a new device is added and saved here, before the license lookup; the remaining
            // changes are persisted by SaveChangesAsync afterwards.
            if (isNewDevice)
            {
                await _context.Devices.AddAsync(device);
                _context.SaveChanges();
            }

            var licensedUser = await RemoteLicensedUserHelper.GetRemoteLicensedUser(_context, agent.Device);
            agent.IsHaveLicense = licensedUser != null;

            await _context.SaveChangesAsync();

            // Redis is updated only after the database save has completed.
            if (ValvarelWebHost.IsRedisInUse())
            {
                Helpers.RedisHelper.ChangeInfoWithAgentId(agent.Id, device, agent.IsHaveLicense);
            }

            // Both responses use type 6 and return the intervals chosen above.
            return Ok(new { AgentId = agent.Id, IsNewDevice = isNewAgent, type = 6, remoteSyncTimeInterval = remoteSyncTimeInterval, remoteCheckRequestTimeInterval = remoteCheckRequestTimeInterval });
        }
    }
}
