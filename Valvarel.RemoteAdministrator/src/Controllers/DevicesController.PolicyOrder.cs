/*
 * Handles device-level HTTP actions: reordering the policies attached to a device, listing devices
 * that have no agent or have an agent in the update-needed state, and starting a software install
 * on a group's devices. The two reorder actions share one flow. They build an audit record,
 * resolve the signed-in user and check admin rights, falling back to group-admin rights on the
 * device's group. Then they load the device, the policy and the device-policy link row, shift
 * ordinals and save. Most exits set a severity on that audit record and write it through
 * CreateAuditLogAsync, so rejected and no-op requests are logged as well as moves. The listing
 * actions build an untracked query, narrow it to the user's permitted groups when needed, project
 * it with AutoMapper and pass it to DataTableQuery to build the response.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class DevicesController : Controller
{
    #region API

    /// <summary>
    /// move policy  of device down
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="devicePolicyDto"></param>
    /// <returns></returns>
    [HttpPost("{deviceId}/moveDown")]
    public async Task<IActionResult> MovePolicyDown(Guid deviceId, [FromBody] DevicePolicyDto devicePolicyDto)
    {
        // The audit record is filled in stages: action, remote address and domain now, then
        // severity and the device name on whichever path returns.
        var auditLog = new AuditLog()
        {
            AuditLogActionType = AuditLogActionType.PolicyMove,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Device
        };
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Devices, PageId.Undefined, auditLog);

        // A non-empty Message means the admin check itself failed, so the request is rejected
        // before any device lookup.
        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            return BadRequest(checkUserAdminResponse.Message);
        }

        var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == deviceId);
        if (device == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // Users without the permitted flag must be admins of the device's group; either a message
        // from the group check or a non-admin result returns BadRequest with a Warning audit
        // entry.
        if (!checkUserAdminResponse.IsPermitted)
        {
            var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, currentUser, device.GroupId, null);
            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest(isUserHasPermissionOnGroup.Message);
            }

            if (!isUserHasPermissionOnGroup.IsAdmin)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("PermissionError");
            }
        }

        // The policy is looked up on its own first, so an unknown policy id yields NotFound before
        // the link row is searched.
        var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == devicePolicyDto.PolicyId);
        if (policy == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // The link row carries the Ordinal that fixes this policy's position in the device's
        // policy list.
        var devicePolicy = await _context.DevicePolicies
            .FirstOrDefaultAsync(x => x.PolicyId == devicePolicyDto.PolicyId && x.DeviceId == deviceId);
        if (devicePolicy == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // Finds the nearest following policy on the same device: the smallest Ordinal greater than
        // the current one.
        var currDevicePolicy = await _context.DevicePolicies.Where(x => x.DeviceId == deviceId && x.Ordinal > devicePolicy.Ordinal)
            .OrderBy(x => x.Ordinal).FirstOrDefaultAsync();

        // No following policy means this one is already last; the call still succeeds, returns
        // false and is logged.
        if (currDevicePolicy == null)
        {
            //policy is already in correct Ordinal
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = device.Name;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok(false);
        }

        // The neighbor moves back by one and this policy forward by one, which swaps them when
        // ordinals are consecutive. Example: with ordinals 0, 1, 2, moving the policy at 1 down
        // makes the neighbor at 2 become 1 and this one become 2.
        currDevicePolicy.Ordinal -= 1;
        devicePolicy.Ordinal += 1;
        // Both changes are saved in one call before the audit entry is written, so the log follows
        // a committed move.
        await _context.SaveChangesAsync();
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = device.Name;
        await _context.CreateAuditLogAsync(auditLog, currentUser);

        // true tells the caller the order changed; false, returned above, means nothing moved.
        return Ok(true);
    }

    /// <summary>
    /// move policy of device up
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="devicePolicyDto"></param>
    /// <returns></returns>
    [HttpPost("{deviceId}/moveUp")]
    public async Task<IActionResult> MovePolicyUp(Guid deviceId, [FromBody] DevicePolicyDto devicePolicyDto)
    {
        var auditLog = new AuditLog()
        {
            AuditLogActionType = AuditLogActionType.PolicyMove,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Device
        };
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.Devices, PageId.Undefined, auditLog);

        // Same admin check as the downward move, except that here a failure is also written to the
        // audit log as a Warning.
        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return BadRequest(checkUserAdminResponse.Message);
        }

        var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == deviceId);
        if (device == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        if (!checkUserAdminResponse.IsPermitted)
        {
            var isUserHasPermissionOnGroup = await UserHelper.IsUserHasPermissionOnGroup(_context, currentUser, device.GroupId, null);
            if (!string.IsNullOrEmpty(isUserHasPermissionOnGroup.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest(isUserHasPermissionOnGroup.Message);
            }

            if (!isUserHasPermissionOnGroup.IsAdmin)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("PermissionError");
            }
        }

        var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == devicePolicyDto.PolicyId);
        if (policy == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        var devicePolicy = await _context.DevicePolicies
            .FirstOrDefaultAsync(x => x.PolicyId == devicePolicyDto.PolicyId && x.DeviceId == deviceId);
        if (devicePolicy == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // Ordinal 0 is treated as the top position, so the request returns false without looking
        // at neighbors.
        if (devicePolicy.Ordinal == 0)
        {
            //Already Minimum Ordinal
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = device.Name;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok(false);
        }

        // Finds the nearest preceding policy: the largest Ordinal below the current one.
        var currDevicePolicy = await _context.DevicePolicies.Where(x => x.DeviceId == deviceId && x.Ordinal < devicePolicy.Ordinal)
            .OrderByDescending(x => x.Ordinal).FirstOrDefaultAsync();
        // With no preceding row only the moved policy's Ordinal drops. Example: with ordinals 0,
        // 1, 2, moving the policy at 2 up turns the row at 1 into 2 and this one into 1; a lone
        // policy at 3 simply becomes 2.
        if (currDevicePolicy != null)
        {
            currDevicePolicy.Ordinal += 1;
        }

        devicePolicy.Ordinal -= 1;
        await _context.SaveChangesAsync();
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = device.Name;
        await _context.CreateAuditLogAsync(auditLog, currentUser);

        return Ok(true);
    }

    /// <summary>
    /// get devices with not installed agent
    /// </summary>
    /// <returns></returns>
    [HttpGet("agentNotInstalled")]
    public async Task<IActionResult> GetAgentNotInstalled()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

        var checkUserPermit = await UserHelper.CheckUserAdmin(_context, user.Id);
        if (!string.IsNullOrEmpty(checkUserPermit.Message))
        {
            return BadRequest(checkUserPermit.Message);
        }

        // Keeps only devices with no agent rows at all; the query is untracked because nothing is
        // written back.
        var devices = _context.Devices
            .Include(x => x.Group).Include(x=>x.Agents).Where(x => !x.Agents.Any())
            .AsNoTracking();

        // Only users who are neither admin nor permitted are limited to their permitted groups,
        // and the filter is added only when the helper returns an expression.
        if (!checkUserPermit.IsAdmin && !checkUserPermit.IsPermitted)
        {
            var groupIsArray = user.PermittedGroups.Select(x => x.GroupId);
            var expression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, groupIsArray, user?.Culture);
            if (expression != null)
            {
                devices = devices.Where(expression);
            }
        }

        // ProjectTo builds the DTO mapping into the query itself, so the database select covers
        // only the mapped members.
        var result = devices.ProjectTo<AgentNotInstalledDto>(_mapper.ConfigurationProvider);
        var response = await DataTableQuery.ExecuteAsync<AgentNotInstalledDto, AgentNotInstalledDto>(this, result, x => x, false);
        return Ok(response);
    }

    /// <summary>
    /// get device with agent needs to update
    /// </summary>
    /// <returns></returns>
    [HttpGet("agentsNeedToUpdate")]
    public async Task<IActionResult> GetAgentsNeeedToUpdate()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);
        var checkUserPermit = await UserHelper.CheckUserAdmin(_context, user.Id);
        if (!string.IsNullOrEmpty(checkUserPermit.Message))
        {
            return BadRequest(checkUserPermit.Message);
        }

        // Keeps devices with at least one agent in the UpdateNeeded state; a device appears once
        // even when several of its agents match.
        var devices = _context.Devices
            .Include(x => x.Agents)
            .Where(x => x.Agents.Any(a => a.State == AgentState.UpdateNeeded))
            .AsNoTracking();

        // Same group restriction as the not-installed listing, under the same condition.
        if (!checkUserPermit.IsAdmin && !checkUserPermit.IsPermitted)
        {
            var groupIsArray = user.PermittedGroups.Select(x => x.GroupId);
            var expression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, groupIsArray, user?.Culture);
            if (expression != null)
            {
                devices = devices.Where(expression);
            }
        }

        // The projection is passed on as an IEnumerable, so this call uses the ExecuteAsync
        // overload that takes an enumerable rather than a query.
        var result = devices.ProjectTo<AgentNeedUpdateDto>(_mapper.ConfigurationProvider).AsEnumerable();
        var response = await DataTableQuery.ExecuteAsync(this, result, x => x);
        return Ok(response);
    }

    /// <summary>
    /// install software on group devices
    /// </summary>
    /// <param name="groupId"></param>
    /// <param name="installSoftwareDto"></param>
    /// <returns></returns>
    [HttpPost("{groupId}/installSoftware")]
    public async Task<IActionResult> InstallSoftware(Guid groupId, [FromBody] InstallSoftwareDto installSoftwareDto)
    {
        var auditLog = new AuditLog()
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Device
        };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Devices, PageId.Undefined, auditLog);

        // The agent type is overwritten with Agent whatever the client sent.
        installSoftwareDto.AgentType = AgentType.Agent;

        // An empty selection with a non-empty group id means every device in that group. An
        // explicit selection is used as sent. An empty selection with an empty group id passes
        // through unchanged.
        if (!installSoftwareDto.SelectedDevices.Any() && groupId != Guid.Empty)
        {
            installSoftwareDto.SelectedDevices = await getSelectedDevices(groupId);
        }

        // Whatever the helper returns is sent back with status 200.
        var response = await DevicesHelper.InstallSoftware(_context, installSoftwareDto, user);
        return Ok(response);
    }

    /// <summary>
    /// Returns the ids of devices whose GroupId equals the given group, so only direct members of
    /// that group are included.
    /// </summary>
    private Task<List<Guid>> getSelectedDevices(Guid groupId)
        => _context.Devices.Where(x => x.GroupId == groupId).Select(x => x.Id).ToListAsync();

    #endregion
}
