/*
 * Resets the stored mail configuration to empty values and then clears data that depends on it,
 * for administrators only. The mail setting is saved first. Then scheduled tasks of type
 * UpdateInstallers are deleted together with their properties, device links and group links, and
 * that removal is saved. Finally the one-time information notification flag is cleared and every
 * user is marked unverified, and both changes are saved together. A Critical audit entry is
 * written on both the denied path and the success path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using Valvarel.RemoteAdministrator.Helpers;
using Microsoft.Extensions.Options;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common;
using System.Security.Cryptography;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class SettingsController : Controller
{
    public async Task<IActionResult> UpdateMail()
    {
        // The audit record is built before any check so the same entry can be logged whichever
        // path returns.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Reset,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ResetEmailSettings
        };

        var authenticatedUser = await this.FindAuthenticatedUserAsync(_context);


        UserHelper.CheckUserPermission(_context, authenticatedUser,
            PageId.Settings, PageId.Undefined, auditLog);

        var userHelperResponse = await UserHelper.CheckUserAdmin(_context, authenticatedUser.Id);

        // Non-admins get 400 with nothing changed, but the attempt is still logged.
        if (!userHelperResponse.IsAdmin)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, authenticatedUser);
            return BadRequest();
        }

        // The JSON holds an empty server, address and password, with Ssl false and Port 0.
        var settingDto = new SettingEntryDto
        {
            Key = "MailInformation",
            Value = "{\"MailServer\":\"\",\"MailAddress\":\"\",\"MailPassword\":\"\",\"Ssl\":false,\"Port\":0}"
        };

        _context.SetSettingValue("MailInformation", settingDto.Value.Trim());

        // The in-memory MailSender defaults are set to the same empty values that were just
        // stored.
        MailSender.SetDefaults("", "", "", "", false, 0);

        await _context.SaveChangesAsync();

        var scheduledTaskPropertiesQuery = _context.ScheduledTaskProperties
            .Include(x => x.ScheduledTask).Where(x => x.ServerTaskType == ServerTaskType.UpdateInstallers);

        if (scheduledTaskPropertiesQuery != null)
        {
            var scheduledTaskProperties = new List<ScheduledTaskProperty>();
            var scheduledDevices = new List<ScheduledDevice>();
            var scheduledGroups = new List<ScheduledGroup>();
            var scheduledTasks = new List<ScheduledTask>();

            // Each property row contributes itself, its parent task, and that task's device and
            // group links, so all four sets are removed in one save.
            foreach (var task in scheduledTaskPropertiesQuery)
            {
                scheduledTaskProperties.Add(task);
                scheduledDevices.AddRange(task.ScheduledTask.ScheduledDevices);
                scheduledGroups.AddRange(task.ScheduledTask.ScheduledGroups);
                scheduledTasks.Add(task.ScheduledTask);
            }

            _context.ScheduledTaskProperties.RemoveRange(scheduledTaskProperties);
            _context.ScheduledDevices.RemoveRange(scheduledDevices);
            _context.ScheduledGroups.RemoveRange(scheduledGroups);
            _context.ScheduledTasks.RemoveRange(scheduledTasks);

            await _context.SaveChangesAsync();
        }

        var notificationSettings = _context.NotificationSettings.Where(x =>
            x.NotificationSettingsFlag.HasFlag(NotificationSettingsFlag.OneTimeInformationNotification));

        if (notificationSettings != null)
            foreach (var notification in notificationSettings)
                notification.NotificationSettingsFlag &= ~NotificationSettingsFlag.OneTimeInformationNotification;

        await _context.Users.ForEachAsync(u =>
        {
            u.IsVerified = false;
        });
        // This one save commits both the notification flag changes and the user verification
        // resets.
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
        await _context.CreateAuditLogAsync(auditLog, authenticatedUser);

        return Ok();
    }
}
