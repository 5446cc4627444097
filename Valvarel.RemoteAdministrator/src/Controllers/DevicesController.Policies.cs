/*
 * Implements the device endpoints that move devices between groups, check an uninstall key, and
 * attach or detach ordered policies on a device. Each mutating action builds an AuditLog first and
 * writes it on every exit it handles: Warning for bad input or missing records, Error for
 * group-permission failures, and Information with a Details summary after SaveChangesAsync
 * succeeds. Moving devices can also send group-change notifications, tailored per recipient so
 * that names of groups or users they may not see are masked. Policy attachment keeps a per-device
 * Ordinal sequence that AddPolicy shifts up and RemovePolicy closes back down.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class DevicesController : Controller
{
    [HttpPut("moveDevicesToGroup")]
    public async Task<IActionResult> MoveToGroup([FromBody] MoveDeviceDto value)
    {
        // The audit entry is built before any check runs, so each early return below can record it
        // with the severity fitting that exit.
        var syslog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Move,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Device
        };

        var authenticatedUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, authenticatedUser, PageId.Devices, auditLog: syslog);

        if (value == null)
        {
            syslog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(syslog, authenticatedUser);
            return BadRequest();
        }

        // Guid.Empty stands for the "All" pseudo-group, which has no row in Groups. So a missing
        // group is rejected only when a real id was sent.
        var groupExists = await _context.Groups.AnyAsync(x => x.Id == value.GroupId);
        if (!groupExists && value.GroupId != Guid.Empty)
        {
            syslog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(syslog, authenticatedUser);
            return UnprocessableEntity();
        }

        // Checks access twice: first to the target group as a one-element list, then to the
        // selected devices, with a different flag for each call.
        await UserHelper.CheckUserPermittedGroupAsync(_context, authenticatedUser, null, new List<Guid> { value.GroupId }, null, false, null);
        await UserHelper.CheckUserPermittedGroupAsync(_context, authenticatedUser, null, value.SelectedDevices, null, true, null);

        var auditLogValues = new List<string>();
        // This runs only when the request names a real previous group; a null or empty OldGroupId
        // skips it.
        if (value.OldGroupId != null && value.OldGroupId != Guid.Empty)
            await DevicesHelper.RemoveUnauthorizedDevicesViaGroupId(_context, value.SelectedDevices, value.GroupId, value.OldGroupId);

        var notificationSetting = default(NotificationSetting);
        var deviceInfos = new List<DevicesInfo>();
        foreach (var deviceId in value.SelectedDevices)
        {
            var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == deviceId);
            if (device != null)
            {
                var oldGroupId = device.GroupId ?? Guid.Empty;
                if (oldGroupId != value.GroupId)
                    notificationSetting = _context.NotificationSettings.FirstOrDefault(x => x.IsActive && x.Type == NotificationType.GroupChangeWarning);

                // Guid.Empty is never stored. It is turned into a null GroupId, so a device in
                // "All" has no group reference.
                device.GroupId = value.GroupId;
                if (device.GroupId == Guid.Empty)
                    device.GroupId = null;

                // Notification details are collected only for devices with at least one agent.
                // Group names fall back to "All" when the id is empty or null.
                if (notificationSetting != null && device.Agents.Any())
                {
                    var oldGroupName = oldGroupId == Guid.Empty ? "All" : (await _context.Groups.FirstOrDefaultAsync(x => x.Id == oldGroupId))?.Name;
                    var newGroupName = device.GroupId == Guid.Empty || device.GroupId == null ? "All" : (await _context.Groups.FirstOrDefaultAsync(x => x.Id == device.GroupId))?.Name;
                    if (oldGroupId != device.GroupId)
                        deviceInfos.Add(new DevicesInfo
                        {
                            DeviceName = device.Name, UserName = authenticatedUser.Name, OldGroup = oldGroupName, NewGroup = newGroupName, OldGroupId = oldGroupId, ChangeTime = DateTime.UtcNow
                        });
                }

                auditLogValues.Add(device.Name);

                // The cached device info is refreshed through the first agent's id only, and only
                // when Redis is enabled.
                if (ValvarelWebHost.IsRedisInUse() && device.Agents.Any())
                    RedisHelper.ChangeInfoWithAgentId(device.Agents.FirstOrDefault().Id, device, true);
            }
        }

        if (notificationSetting != null && deviceInfos.Any())
        {
            var userNotifies = _context.UserNotifications.Where(x => x.NotificationSettingId == notificationSetting.Id).ToList();
            foreach (var userNotification in userNotifies)
            {
                var userForNotification = await _context.Users.Include(x => x.PermittedGroups).FirstOrDefaultAsync(x => x.Id == userNotification.UserId);
                var userPermittedUsers = await _context.PermittedUsers.Where(x => x.UserId == userNotification.UserId).Select(x => (Guid)x.PermittedUserId).ToListAsync();
                var newGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == value.GroupId);
                // The target group is fixed for the whole request, so permission on it is computed
                // once per recipient. It is false when the target is "All", since Groups then
                // returns null.
                var isPermittedNewGroup = newGroup == null ? false : userForNotification.PermittedGroups.Select(x => x.GroupId).Contains(newGroup.Id);
                // A fresh copy is made for each recipient, because masking below edits these
                // objects in place. Without the copy, one user's masking would leak into the next
                // user's list.
                var userDeviceInfos = deviceInfos.Select(x => new DevicesInfo
                {
                    DeviceName = x.DeviceName, UserName = x.UserName, OldGroup = x.OldGroup, NewGroup = x.NewGroup, OldGroupId = x.OldGroupId, ChangeTime = x.ChangeTime
                }).ToList();
                foreach (var deviceInfo in userDeviceInfos)
                {
                    // Recipients with the User role see every entry. The only masking is of the
                    // actor's name, when it equals the default remote-admin name and the acting
                    // user is not that account.
                    if (userForNotification.Role == UserRole.User)
                    {
                        if (deviceInfo.UserName == GeneralVariables.DefaultRemoteAdmin && authenticatedUser.Name != GeneralVariables.DefaultRemoteAdmin)
                            deviceInfo.UserName = "NoPermission";
                    }
                    else
                    {
                        // Other roles must be permitted on the old or the new group to see an
                        // entry. Each group name they are not permitted on becomes "NoPermission".
                        // The actor's name is shown only if the recipient lists the actor among
                        // their permitted users.
                        var oldGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == deviceInfo.OldGroupId);
                        var isPermittedOldGroup = oldGroup == null ? false : userForNotification.PermittedGroups.Select(X => X.GroupId).Contains(oldGroup.Id);
                        if (isPermittedOldGroup || isPermittedNewGroup)
                        {
                            deviceInfo.OldGroup = deviceInfo.OldGroupId == null || deviceInfo.OldGroupId == Guid.Empty ? "NoPermission" : isPermittedOldGroup ? oldGroup.Name : "NoPermission";
                            deviceInfo.NewGroup = value.GroupId != Guid.Empty ? isPermittedNewGroup ? newGroup.Name : "NoPermission" : "NoPermission";
                            deviceInfo.UserName = !userPermittedUsers.Contains(authenticatedUser.Id) ? "NoPermission" : authenticatedUser.Name;
                        }
                        else
                        {
                            // The variable is reassigned to a filtered list. The foreach keeps
                            // walking the list it started with, so iteration is unaffected. The
                            // filter matches on DeviceName, so every entry sharing that name is
                            // dropped.
                            userDeviceInfos = userDeviceInfos.Where(x => x.DeviceName != deviceInfo.DeviceName).ToList();
                        }
                    }
                }

                await NotificationHelper.SendNotificationAsync(_context, notificationSetting, userNotification, userDeviceInfos);
            }

            // Runs once, after all per-user notifications have gone out.
            await NotificationHelper.SendEmailAndSyslog(_context, notificationSetting);
        }

        await _context.SaveChangesAsync();

        syslog.AuditLogSeverity = AuditLogSeverity.Information;
        // Details lists every device found and moved, including those whose group did not change.
        syslog.Details = string.Join(",", auditLogValues);
        await _context.CreateAuditLogAsync(syslog, authenticatedUser);
        return Ok();
    }

    [HttpPost("{deviceUniqueId}/agents/{agentType}/confirmlicense")]
    public async Task<IActionResult> VerifyUninstallPassword(string deviceUniqueId, AgentType agentType, [FromBody] UninstallPasswordDto value)
    {
        var syslog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt()
        };

        if (!ModelState.IsValid)
        {
            // Invalid model state is handed to the input-control helper, which produces the
            // response and receives the audit entry.
            var response = await _inputControlHelper.HandleAsync(ModelState, syslog);
            return response;
        }

        // The answer depends only on the key matching a fixed literal. The route values are not
        // consulted.
        if (value.Key == "secret")
            return Ok();

        return BadRequest();
    }

    [HttpPost("{deviceId}/policies")]
    public async Task<IActionResult> AddPolicy(Guid deviceId, [FromBody] List<Guid> policyIds)
    {
        var syslog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.SetPolicy,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Device
        };

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Devices, auditLog: syslog);

        var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == deviceId);
        if (device == null)
        {
            syslog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(syslog, currentUser);
            return NotFound();
        }

        // A non-empty Message from the admin check ends the request with that message and no audit
        // entry. Only non-admins go on to the group-level check.
        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            return BadRequest(checkUserAdminResponse.Message);

        if (checkUserAdminResponse.IsPermitted == false)
        {
            var isUserHasPermissionOnGroupRes = await UserHelper.IsUserHasPermissionOnGroup(_context, currentUser, device.GroupId, null, GroupPermissionType.GroupProcess);
            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroupRes.Message))
            {
                syslog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(syslog, currentUser);
                return BadRequest(isUserHasPermissionOnGroupRes.Message);
            }

            // Non-admins need admin rights over the device's current group with the GroupProcess
            // permission type; otherwise they get a PermissionError.
            if (!isUserHasPermissionOnGroupRes.IsAdmin)
            {
                syslog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(syslog, currentUser);
                return BadRequest("PermissionError");
            }
        }

        // A null body is treated as an empty list. The request then still succeeds and logs only
        // the device name.
        if (policyIds == null)
            policyIds = new List<Guid>();

        var auditLogValues = new List<string>();
        // New attachments take ordinals 0, 1, 2 and so on, in request order. Unknown policy ids
        // are skipped without using up a number.
        int ordinal = 0;
        foreach (var policyId in policyIds.ToList())
        {
            var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == policyId);
            if (policy != null)
            {
                var devicePolicy = new DevicePolicy
                {
                    DeviceId = deviceId, PolicyId = policy.Id, Ordinal = ordinal, ModificationTime = DateTime.UtcNow
                };
                _context.DevicePolicies.Add(devicePolicy);
                auditLogValues.Add(policy.Name);
                ordinal++;
            }
        }

        // The newly added rows are not saved yet, so this query returns only the device's existing
        // attachments. These are pushed up by the count just added. Example: existing ordinals
        // 0,1, adding two policies gives the new ones 0,1 and moves the old ones to 2,3.
        var devicePolicies = await _context.DevicePolicies.Where(x => x.DeviceId == deviceId).ToListAsync();
        foreach (var devicePolicy in devicePolicies)
        {
            devicePolicy.Ordinal = devicePolicy.Ordinal + ordinal;
        }

        await _context.SaveChangesAsync();
        syslog.AuditLogSeverity = AuditLogSeverity.Information;
        // Details has the form "deviceName|policyA,policyB".
        syslog.Details = device.Name + "|" + string.Join(",", auditLogValues);
        await _context.CreateAuditLogAsync(syslog, currentUser);
        return Ok(true);
    }

    [HttpDelete("{deviceId}/policies/{policyId}")]
    public async Task<IActionResult> RemovePolicy(Guid deviceId, Guid policyId)
    {
        var syslog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Device
        };

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Devices, auditLog: syslog);

        // This check runs before the device lookup, unlike in AddPolicy. A Message here returns
        // without an audit entry.
        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            return BadRequest(checkUserAdminResponse.Message);

        var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == deviceId);
        if (device == null)
        {
            syslog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(syslog, currentUser);
            return NotFound();
        }

        if (checkUserAdminResponse.IsPermitted == false)
        {
            var isUserHasPermissionOnGroupRes = await UserHelper.IsUserHasPermissionOnGroup(_context, currentUser, device.GroupId, null, GroupPermissionType.GroupProcess);
            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroupRes.Message))
            {
                syslog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(syslog, currentUser);
                return BadRequest(isUserHasPermissionOnGroupRes.Message);
            }

            if (!isUserHasPermissionOnGroupRes.IsAdmin)
            {
                syslog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(syslog, currentUser);
                return BadRequest("PermissionError");
            }
        }

        var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == policyId);
        if (policy == null)
        {
            syslog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(syslog, currentUser);
            return NotFound();
        }

        var devicePolicy = await _context.DevicePolicies.FirstOrDefaultAsync(x => x.PolicyId == policyId && x.DeviceId == deviceId);
        if (devicePolicy == null)
        {
            syslog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(syslog, currentUser);
            return NotFound();
        }

        // Attachments ranked after the removed one move down by one, so no gap is left. Example:
        // ordinals 0,1,2, removing 1 turns 2 into 1.
        var devicePolicies = await _context.DevicePolicies
            .Where(x => x.DeviceId == deviceId && x.Ordinal > devicePolicy.Ordinal)
            .ToListAsync();
        foreach (var policyItem in devicePolicies)
        {
            policyItem.Ordinal = policyItem.Ordinal - 1;
        }

        // The row is detached from both navigation collections and marked deleted in the set.
        // SaveChangesAsync then writes the delete and the renumbering together.
        device.DevicePolicies.Remove(devicePolicy);
        policy.DevicePolicies.Remove(devicePolicy);
        _context.DevicePolicies.Remove(devicePolicy);

        await _context.SaveChangesAsync();
        // Details has the form "deviceName|policyName".
        syslog.Details = device.Name + "|" + policy.Name;
        syslog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(syslog, currentUser);
        return Ok(true);
    }
}
