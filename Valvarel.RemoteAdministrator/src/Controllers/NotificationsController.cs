/*
 * Serves the signed-in API for notification settings and for the notifications sent to each user.
 * Admins and partners create, edit, toggle and delete settings, and each setting is tied to its
 * recipients through UserNotification rows. Any checked user can list, read and delete the
 * notifications addressed to them. Each action first resolves the caller with
 * FindAuthenticatedUserAsync and then runs UserHelper checks; a non-empty Message from
 * CheckUserAdmin ends the request with a 400. Mutating actions build an AuditLog before any check
 * and record it with Warning for missing input or records, Error for failed role checks and
 * Information on success. Device lists stored as JSON in a notification's Arguments are filtered
 * to the caller's permitted groups unless the caller is an admin or permitted.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Every action requires an authenticated caller, is hidden from the API explorer and runs under
/// the "default" rate-limiting policy.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class NotificationsController : Controller
{
    /// <summary>
    /// The same context serves every query and save; each action commits its own changes through
    /// its own SaveChangesAsync calls.
    /// </summary>
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;
    /// <summary>
    /// Turns an invalid ModelState into the response, and is given the pending audit log and the
    /// user along with it.
    /// </summary>
    private readonly HandleExceededInputControlHelper _inputControlHelper;

    public NotificationsController(
        ValvarelDbContext context,
        IMapper mapper,
        HandleExceededInputControlHelper inputControlHelper
    )
    {
        _context = context;
        _mapper = mapper;
        _inputControlHelper = inputControlHelper;
    }

    /// <summary>
    /// Returns the settings table, open only to admins and partners, with the default remote
    /// admin's settings and partner scoping applied as query filters.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Notifications);

        var userAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        // A non-empty Message from CheckUserAdmin means the lookup failed, and its text becomes
        // the body of the 400.
        if (!string.IsNullOrEmpty(userAdminResponse.Message))
            return BadRequest(userAdminResponse.Message);

        // Only admins and partners get past this point; every other role receives an empty 400.
        if (!userAdminResponse.IsAdmin && user.Role != UserRole.Partner)
            return BadRequest();

        var permittedUsers = new List<Guid?>();

        try
        {
            // Any exception from the helper, including an InvalidCastException if its result is
            // not a List<Guid?>, is caught and returned as a 400 carrying the exception message.
            permittedUsers = (List<Guid?>)
                await UserHelper.GetPartnerPermittedUserIds(_context, Request);
        }
        catch (Exception exp)
        {
            return BadRequest(exp.Message);
        }

        // The query stays deferred: AutoMapper projects it to the table DTO, and the Where clauses
        // below are added to the same SQL before DataTableQuery runs it.
        var notifications = _context
            .NotificationSettings.Include(x => x.CreatedByUser)
            .ProjectTo<NotificationSettingTableDto>(_mapper.ConfigurationProvider);

        // Settings whose creator name equals the default remote admin are visible only when that
        // same account is the caller.
        if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
        {
            notifications = notifications.Where(x =>
                !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin)
            );
        }

        // This branch runs only for a partner whose helper list came back null or empty, and it
        // limits rows to settings created by users the partner is linked to in PermittedUsers. For
        // example, with rows P→A and P→B, partner P sees only settings created by A or B, and with
        // no rows P sees nothing. When the helper list is non-empty, no creator filter is added
        // here.
        if (
            (permittedUsers == null || !permittedUsers.Any())
            && user.Role == UserRole.Partner
        )
        {
            // ToList runs this lookup now, so the Contains below is translated against a fixed
            // list of IDs.
            var permittedUsersNew = _context
                .PermittedUsers.Where(x => x.UserId == user.Id)
                .Select(x => x.PermittedUserId)
                .ToList();

            notifications = notifications.Where(x => permittedUsersNew.Contains(x.CreatedByUserId));
        }

        // The controller and the filtered query are handed to DataTableQuery. The identity
        // selector returns rows unchanged because the query already yields the table DTO.
        var result = await DataTableQuery.ExecuteAsync<
            NotificationSettingTableDto,
            NotificationSettingTableDto
        >(this, notifications, x => x);

        return Ok(result);
    }

    /// <summary>
    /// Returns one setting together with its recipient user IDs. Admins can read any setting,
    /// partners only the ones they created, and other roles get a 400.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Notifications);

        var userAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(userAdminResponse.Message))
            return BadRequest(userAdminResponse.Message);

        if (!userAdminResponse.IsAdmin && user.Role != UserRole.Partner)
            return BadRequest();

        var notificationQuery = _context.NotificationSettings.Where(x => x.Id == id);

        // Non-admins reaching this point are partners, so the lookup is limited to settings they
        // created.
        if (!userAdminResponse.IsAdmin)
        {
            notificationQuery = notificationQuery.Where(x => x.CreatedByUserId == user.Id);
        }

        var notification = await notificationQuery.FirstOrDefaultAsync();

        // A missing setting and one created by another user both produce 404, so a partner cannot
        // tell the two cases apart.
        if (notification is null)
            return NotFound();

        var result = _mapper.Map<NotificationDetailDto>(notification);

        // Recipients come from a separate synchronous query over UserNotifications that reads only
        // their user IDs.
        result.SelectedUsers = _context
            .UserNotifications.Where(x => x.NotificationSettingId == notification.Id)
            .Select(x => x.UserId)
            .ToList();

        return Ok(result);
    }

    /// <summary>
    /// Lists the notifications addressed to the caller, newest first. Callers who are neither admin
    /// nor permitted have group-change warnings trimmed to the devices they can see.
    /// </summary>
    [HttpGet("getUserNotifications")]
    public async Task<IActionResult> GetUserNotifications()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        // Only the basic user check runs here with no page permission, because every user may read
        // their own notifications.
        UserHelper.CheckUser(_context, user);

        var userAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(userAdminResponse.Message))
            return BadRequest(userAdminResponse.Message);

        // Notifications are joined to their UserNotification and kept only where the caller is the
        // recipient, then projected and read without tracking.
        var fetchUserNotificationsResult = _context
            .Notifications.Include(x => x.UserNotification)
            .Where(x => x.UserNotification.UserId == user.Id)
            .Include(x => x.CreatedByUser)
            .ProjectTo<NotificationByUserDto>(_mapper.ConfigurationProvider)
            .AsNoTracking();

        // For restricted callers, each GroupChangeWarning is inspected device by device and
        // removed from the result if none of its devices remain visible. For example, if a warning
        // lists D1 in group G1 and D2 with no group, a user permitted G1 keeps the warning through
        // D1. A user permitted only G2 loses both devices, so the warning's ID is excluded.
        if (!userAdminResponse.IsAdmin && !userAdminResponse.IsPermitted)
        {
            // ToList executes the query once to fetch the warnings to inspect, while
            // fetchUserNotificationsResult stays deferred and is narrowed further below.
            var notifications = fetchUserNotificationsResult
                .Where(x => x.Type == NotificationType.GroupChangeWarning)
                .ToList();

            if (notifications != null && notifications.Any())
            {
                foreach (var notification in notifications)
                {
                    // Arguments holds the device list as JSON in the DevicesHardwareMemoryList
                    // shape, and only its Devices collection is kept.
                    var moveDeviceToGroupDto = JsonConvert
                        .DeserializeObject<DevicesHardwareMemoryList>(
                            notification.Arguments.ToString()
                        )
                        ?.Devices;

                    // Removals go to a copy so the loop below can keep enumerating the original
                    // list.
                    var moveDeviceToGroupDtoNewList = new List<DeviceMemory>();
                    moveDeviceToGroupDtoNewList.AddRange(moveDeviceToGroupDto);

                    foreach (var device in moveDeviceToGroupDto)
                    {
                        // One database lookup runs per listed device. A device that no longer
                        // exists yields a null GroupId and is treated as not permitted.
                        var deviceDto = _context.Devices.FirstOrDefault(x => x.Id == device.DeviceId);

                        var groupId = deviceDto?.GroupId;

                        // Cihaz bir gruba ait değilse
                        if (
                            groupId is null
                            || !user.PermittedGroups.Any(x =>
                                x.GroupId == groupId
                            )
                        )
                        {
                            // kullanıcının erişim yetkisi olmayan cihazı silinir.
                            moveDeviceToGroupDtoNewList.Remove(device);
                        }
                    }

                    // When no visible device remains, a further Where on the deferred query drops
                    // this notification by ID.
                    if (!moveDeviceToGroupDtoNewList.Any())
                    {
                        // Notification silinir
                        fetchUserNotificationsResult = fetchUserNotificationsResult
                            .AsQueryable()
                            .Where(x => x.Id != notification.Id);
                    }
                }
            }
        }

        // Ordering is added last, and the query is returned unexecuted, so it is enumerated only
        // when the response is serialized.
        var result = fetchUserNotificationsResult.OrderByDescending(x => x.ModificationTime);

        return Ok(result);
    }

    /// <summary>
    /// Returns the device entries stored in one of the caller's notifications, passed through
    /// DataTableQuery.
    /// </summary>
    [HttpGet("{id}/getMoveDeviceToGroupNotification")]
    public async Task<IActionResult> getMoveDeviceToGroupNotification(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, user);

        var checkUserResult = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserResult.Message))
            return BadRequest(checkUserResult.Message);

        // Only the Arguments column is selected. The result is null both when the notification
        // does not exist and when it is addressed to someone else.
        var arguments = await _context
            .Notifications.Include(x => x.UserNotification)
            .Where(x => x.Id == id && x.UserNotification.UserId == user.Id)
            .Select(x => x.Arguments)
            .FirstOrDefaultAsync();

        if (arguments is null)
            return NotFound();

        // The payload is read as MoveDeviceToGroupDto and materialized into a list, so
        // DataTableQuery works over memory rather than the database.
        var moveDeviceToGroupDto = JsonConvert
            .DeserializeObject<MoveDeviceToGroupDto>(arguments.ToString())
            ?.DevicesInfo.ToList();

        if (moveDeviceToGroupDto is null)
        {
            return NoContent();
        }

        // A payload that deserializes to null and one with an empty device list both produce 204.
        if (!moveDeviceToGroupDto.Any())
        {
            return NoContent();
        }

        var result = await DataTableQuery.ExecuteAsync<
            DevicesInfo,
            DevicesInfo
        >(this, moveDeviceToGroupDto, x => x);

        return Ok(result);
    }

    /// <summary>
    /// Creates a notification setting and one UserNotification per selected user, with an audit log
    /// recorded on the exits that follow the permission check.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Add(
        [FromBody] NotificationSettingDto notificationDto
    )
    {
        // The log is built first so every exit after the checks can record it with the caller's IP
        // and the Create action.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Notification
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.Notifications, PageId.Settings, auditLog);

        // A body that could not be read as a NotificationSettingDto is logged with Warning
        // severity before returning.
        if (notificationDto == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // A partner may not add a second setting of a type they both created and receive. This
        // rejection is returned without writing an audit log.
        if (user.Role == UserRole.Partner)
        {
            var userNotification = await _context
                .UserNotifications.Include(x => x.NotificationSetting)
                .FirstOrDefaultAsync(x =>
                    x.UserId == user.Id
                    && x.NotificationSetting.Type == notificationDto.Type
                    && x.NotificationSetting.CreatedByUserId == user.Id
                );

            if (userNotification is not null)
            {
                return BadRequest("NotificationTypeAlreadyExist");
            }
        }
        else
        {
            // For non-partners, an existing setting of this type blocks creation only if its
            // creator is an Administrator. A partner's setting of type X therefore does not stop
            // an admin from adding X, but a second admin-created X is refused.
            var notificationSettings = await _context
                .NotificationSettings.Include(x => x.CreatedByUser)
                .Where(x => x.Type == notificationDto.Type)
                .ToListAsync();

            if (notificationSettings.Any())
            {
                if (notificationSettings.Any(x => x.CreatedByUser.Role == UserRole.Administrator))
                {
                    return BadRequest("NotificationTypeAlreadyExist");
                }
            }
        }

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest(checkUserAdminResponse.Message);
        }

        // Only admins and partners may create settings, and any other caller is audited with
        // Error.
        if (!checkUserAdminResponse.IsAdmin && user.Role != UserRole.Partner)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var notification = _mapper.Map<NotificationSetting>(notificationDto);
        // A new setting always starts active, whatever the DTO carries.
        notification.IsActive = true;

        await _context.NotificationSettings.AddRangeAsync(new[] { notification });

        // The setting is saved before its recipient rows are added. Because the two saves are
        // separate, a failure in the second leaves the setting stored without recipients.
        await _context.SaveChangesAsync();

        // Each ID in SelectedUsers gets its own row, and no de-duplication is done here.
        foreach (var usersId in notificationDto.SelectedUsers)
        {
            _context.UserNotifications.Add(
                new UserNotification { NotificationSettingId = notification.Id, UserId = usersId }
            );
        }

        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        // Details holds the type as its numeric enum value, so a type whose value is 3 is stored
        // as "3".
        auditLog.Details = notification.Type.ToString("D");
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Updates a setting's fields and syncs its recipient rows with SelectedUsers.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> Edit(
        Guid id,
        [FromBody] NotificationSettingDto notificationDto
    )
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Modify,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Notification
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.Notifications, PageId.Settings, auditLog);

        if (notificationDto == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // For partners, the duplicate-type check skips the setting being edited, so saving it
        // unchanged is not reported as a clash.
        if (user.Role == UserRole.Partner)
        {
            var userNotification = await _context
                .UserNotifications.Include(x => x.NotificationSetting)
                .FirstOrDefaultAsync(x =>
                    x.UserId == user.Id
                    && x.NotificationSetting.Type == notificationDto.Type
                    && x.NotificationSettingId != id
                );

            if (userNotification is not null)
            {
                return BadRequest("NotificationTypeAlreadyExist");
            }
        }

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest(checkUserAdminResponse.Message);
        }

        // Unlike Add, only callers that CheckUserAdmin reports as admin get past this check.
        if (!checkUserAdminResponse.IsAdmin)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var notificationSetting = await _context.NotificationSettings.FirstOrDefaultAsync(x =>
            x.Id == notificationDto.Id
        );

        if (notificationSetting is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        // This deferred query of current recipients runs again each time it is enumerated: once
        // for the removal loop and once inside Any for each selected user.
        var userNotifications = _context.UserNotifications.Where(x =>
            x.NotificationSettingId == id
        );

        // AutoMapper copies the DTO onto the tracked entity, so the next SaveChangesAsync persists
        // the new field values.
        _mapper.Map(notificationDto, notificationSetting);

        // Recipients missing from SelectedUsers are removed and saved before the add loop, so the
        // Any queries below see the trimmed set. For example, with existing recipients {A, B} and
        // selection {B, C}, A is removed, B is kept and C is added.
        foreach (var userNotification in userNotifications)
        {
            if (
                !notificationDto.SelectedUsers.Any(x => x == userNotification.UserId)
            )
            {
                _context.UserNotifications.RemoveRange(userNotification);
            }
        }

        await _context.SaveChangesAsync();

        // Each selected user not already linked gets a new row, and the final save commits these
        // additions.
        foreach (var userId in notificationDto.SelectedUsers)
        {
            if (
                !userNotifications.Any(x =>
                    x.UserId == userId
                )
            )
            {
                _context.UserNotifications.Add(
                    new UserNotification
                    {
                        NotificationSettingId = notificationSetting.Id,
                        UserId = userId
                    }
                );
            }
        }

        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = notificationSetting.Type.ToString("D");
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Deletes a setting, its recipient links and the caller's notifications produced by it. Admins
    /// may delete any setting, and partners only the ones they created.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Notification
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.Notifications, PageId.Settings, auditLog);

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest(checkUserAdminResponse.Message);
        }

        if (!checkUserAdminResponse.IsAdmin && user.Role != UserRole.Partner)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var notificationSettingQuery = _context.NotificationSettings.Where(x => x.Id == id);

        // Non-admins reaching this point are partners, so they can only match settings they
        // created, and anything else becomes the 404 below.
        if (!checkUserAdminResponse.IsAdmin)
        {
            notificationSettingQuery = notificationSettingQuery.Where(x => x.CreatedByUserId == user.Id);
        }

        var notificationSetting = await notificationSettingQuery.FirstOrDefaultAsync();

        if (notificationSetting is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        var userNotifications = _context.UserNotifications.Where(x =>
            x.NotificationSettingId == notificationSetting.Id
        );

        // Only notifications sent to the calling user from this setting are selected for removal.
        var notifications = _context
            .Notifications.Include(x => x.UserNotification)
            .Where(x =>
                x.UserNotification.NotificationSettingId == notificationSetting.Id
                && x.UserNotification.UserId == user.Id
            );

        // All three removals are committed together by the single SaveChangesAsync that follows.
        _context.Notifications.RemoveRange(notifications);

        _context.UserNotifications.RemoveRange(userNotifications);

        _context.NotificationSettings.RemoveRange(notificationSetting);

        await _context.SaveChangesAsync();

        auditLog.Details = notificationSetting.Type.ToString("D");
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Switches a setting between active and inactive, and only admins may do it. The audit action
    /// is Active or Deactivate depending on the requested state.
    /// </summary>
    [HttpPut("{id}/{isActive}/changeNotificationStatus")]
    public async Task<IActionResult> ChangeNotificationStatus(Guid id, bool isActive)
    {
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Notification,
            AuditLogActionType = isActive ? AuditLogActionType.Active : AuditLogActionType.Deactivate
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.Notifications, PageId.Settings, auditLog);

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest(checkUserAdminResponse.Message);
        }

        if (!checkUserAdminResponse.IsAdmin)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var notification = await _context.NotificationSettings.FirstOrDefaultAsync(x =>
            x.Id == id
        );

        if (notification is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        // Setting the same value again still saves and writes an Information audit entry.
        notification.IsActive = isActive;

        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = notification.Type.ToString("D");
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    /// <summary>
    /// Removes one of the caller's notifications. It returns Ok(false) when the notification is
    /// missing or addressed to someone else, a plain Ok on success, and writes no audit log.
    /// </summary>
    [HttpPut("{id}/deleteUserNotification")]
    public async Task<IActionResult> DeleteUserNotification(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, user);

        var notification = await _context
            .Notifications.Include(x => x.UserNotification)
            .FirstOrDefaultAsync(x => x.Id == id && x.UserNotification.UserId == user.Id);

        if (notification is null)
            return Ok(false);

        _context.Notifications.RemoveRange(notification);

        await _context.SaveChangesAsync();

        return Ok();
    }

    /// <summary>
    /// Marks one of the caller's notifications as read, and repeating the call is harmless. A
    /// missing or foreign ID returns Ok(false).
    /// </summary>
    [HttpPut("{id}/changeUserNotificationReadStatus")]
    public async Task<IActionResult> ChangeUserNotificationReadStatus(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, user);

        var notification = await _context
            .Notifications.Include(x => x.UserNotification)
            .FirstOrDefaultAsync(x => x.Id == id && x.UserNotification.UserId == user.Id);

        if (notification is null)
            return Ok(false);

        notification.IsRead = true;

        await _context.SaveChangesAsync();

        return Ok();
    }

    /// <summary>
    /// Removes every notification addressed to the caller. The Any check runs its own query, and
    /// when there is nothing to delete it returns before any save.
    /// </summary>
    [HttpDelete("deleteAllUserNotifications")]
    public async Task<IActionResult> DeleteAllUserNotifications()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, user);

        var notifications = _context
            .Notifications.Include(x => x.UserNotification)
            .Where(x => x.UserNotification.UserId == user.Id);

        if (notifications is null || !notifications.Any())
            return Ok();

        _context.Notifications.RemoveRange(notifications);

        await _context.SaveChangesAsync();

        return Ok();
    }

    /// <summary>
    /// Loads only the caller's unread notifications and marks them read, so notifications already
    /// read are not touched.
    /// </summary>
    [HttpPost("readAllUserNotifications")]
    public async Task<IActionResult> ReadAllUserNotifications()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, user);

        var notifications = await _context
            .Notifications.Include(x => x.UserNotification)
            .Where(x => x.UserNotification.UserId == user.Id && !x.IsRead)
            .ToListAsync();

        notifications.ForEach(x =>
        {
            x.IsRead = true;
        });

        await _context.SaveChangesAsync();

        return Ok();
    }

    /// <summary>
    /// Returns the device list stored in one of the caller's notifications. Admins and permitted
    /// users get the full list, and everyone else gets only devices in their permitted groups.
    /// </summary>
    [HttpGet("{id}/deviceDetailForNotification")]
    public async Task<IActionResult> GetDetailDeviceForNotification(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUser(_context, user);

        var checkUserResult = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserResult.Message))
            return BadRequest(checkUserResult.Message);

        var arguments = await _context
            .Notifications.Include(x => x.UserNotification)
            .Where(x => x.Id == id && x.UserNotification.UserId == user.Id)
            .Select(x => x.Arguments)
            .FirstOrDefaultAsync();

        if (arguments is null)
            return NotFound();

        // A null payload returns 204, but unlike getMoveDeviceToGroupNotification an empty device
        // list is returned as 200 with an empty array.
        var moveDeviceToGroupDto = JsonConvert
            .DeserializeObject<DevicesHardwareMemoryList>(arguments.ToString())
            ?.Devices.ToList();

        if (moveDeviceToGroupDto is null)
        {
            return NoContent();
        }

        // Devices with no group, or in a group missing from user.PermittedGroups, are dropped from
        // a copy, and the copy is returned.
        if (!checkUserResult.IsAdmin && !checkUserResult.IsPermitted)
        {
            var moveDeviceToGroupDtoNewList = new List<DeviceMemory>();
            moveDeviceToGroupDtoNewList.AddRange(moveDeviceToGroupDto);

            foreach (var device in moveDeviceToGroupDto)
            {
                var deviceDto = _context.Devices.FirstOrDefault(x => x.Id == device.DeviceId);

                var groupId = deviceDto?.GroupId;

                // Cihaz bir gruba ait değilse
                if (
                    groupId is null
                    || !user.PermittedGroups.Any(x =>
                        x.GroupId == groupId
                    )
                )
                {
                    // kullanıcının erişim yetkisi olmayan cihazı silinir.
                    moveDeviceToGroupDtoNewList.Remove(device);
                }
            }

            return Ok(moveDeviceToGroupDtoNewList);
        }

        return Ok(moveDeviceToGroupDto);
    }

    /// <summary>
    /// Reports whether any server of type LogServer is registered. Beyond the class-level
    /// authorization no user check runs.
    /// </summary>
    [HttpGet("checkSyslogServerExist")]
    public async Task<IActionResult> CheckSyslogServerExist()
    {
        var result = await _context.ValvarelServers.AnyAsync(x => x.Type == ValvarelServerType.LogServer);

        return Ok(result);
    }

    /// <summary>
    /// Returns the MediaPermissionWarning setting and its recipients. The Administrator role gets
    /// the first such setting from any creator, and other users get only one they created.
    /// </summary>
    [HttpGet("getMediaNotification")]
    public async Task<IActionResult> GetMediaNotification()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.Undefined);

        var notification = await _context.NotificationSettings.FirstOrDefaultAsync(x =>
            x.Type == NotificationType.MediaPermissionWarning && x.CreatedByUserId == user.Id
        );

        // For administrators this second query replaces the result of the creator-limited query
        // above.
        if (user.Role == UserRole.Administrator)
        {
            notification = await _context.NotificationSettings.FirstOrDefaultAsync(x =>
                x.Type == NotificationType.MediaPermissionWarning
            );
        }

        if (notification is null)
            return NotFound();

        var result = _mapper.Map<NotificationDetailDto>(notification);

        result.SelectedUsers = _context
            .UserNotifications.Where(x => x.NotificationSettingId == notification.Id)
            .Select(x => x.UserId)
            .ToList();

        return Ok(result);
    }

    /// <summary>
    /// Creates or updates the MediaPermissionWarning setting, and the audit action is Create in
    /// both cases. If a matching setting exists it is updated and its recipients are synced as in
    /// Edit; otherwise a new setting is created with the same partner duplicate check and role
    /// check as Add.
    /// </summary>
    [HttpPut("setMediaNotification")]
    public async Task<IActionResult> SetMediaNotification(
        [FromBody] NotificationSettingDto notificationDto
    )
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Notification
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Settings, auditLog);

        if (notificationDto == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var notificationMedia = await _context.NotificationSettings.FirstOrDefaultAsync(x =>
            x.Type == NotificationType.MediaPermissionWarning
        );

        // Non-administrators are limited to a media setting they created, which replaces the match
        // from any creator found above.
        if (user.Role != UserRole.Administrator)
        {
            notificationMedia = await _context.NotificationSettings.FirstOrDefaultAsync(x =>
                x.CreatedByUserId == user.Id
                && x.Type == NotificationType.MediaPermissionWarning
            );
        }

        if (notificationMedia is not null)
        {
            var userNotifications = _context.UserNotifications.Where(x =>
                x.NotificationSettingId == notificationMedia.Id
            );

            // The update branch runs none of the CheckUserAdmin checks used by the create branch.
            _mapper.Map(notificationDto, notificationMedia);

            foreach (var userNotification in userNotifications)
            {
                if (
                    !notificationDto.SelectedUsers.Any(x =>
                        x == userNotification.UserId
                    )
                )
                {
                    _context.UserNotifications.RemoveRange(userNotification);
                }
            }

            // This save commits the field changes and removals before the add loop runs Any
            // queries against the stored recipients.
            await _context.SaveChangesAsync();

            foreach (var userId in notificationDto.SelectedUsers)
            {
                if (
                    !userNotifications.Any(x =>
                        x.UserId == userId
                    )
                )
                {
                    _context.UserNotifications.Add(
                        new UserNotification
                        {
                            NotificationSettingId = notificationMedia.Id,
                            UserId = userId
                        }
                    );
                }
            }

            auditLog.Details = notificationMedia.Type.ToString("D");
        }
        else
        {
            if (user.Role == UserRole.Partner)
            {
                var userNotification = await _context
                    .UserNotifications.Include(x => x.NotificationSetting)
                    .FirstOrDefaultAsync(x =>
                        x.UserId == user.Id
                        && x.NotificationSetting.Type == notificationDto.Type
                        && x.NotificationSetting.CreatedByUserId == user.Id
                    );

                if (userNotification is not null)
                {
                    return BadRequest("NotificationTypeAlreadyExist");
                }
            }

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            if (!checkUserAdminResponse.IsAdmin && user.Role != UserRole.Partner)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var notification = _mapper.Map<NotificationSetting>(notificationDto);
            notification.IsActive = true;

            await _context.NotificationSettings.AddRangeAsync(new[] { notification });

            await _context.SaveChangesAsync();

            foreach (var usersId in notificationDto.SelectedUsers)
            {
                _context.UserNotifications.Add(
                    new UserNotification { NotificationSettingId = notification.Id, UserId = usersId }
                );
            }

            auditLog.Details = notification.Type.ToString("D");
        }

        // This save commits the recipient rows added in either branch.
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }
}
