/*
 * Deactivates accounts that have been idle longer than the MaxInactivityDays setting.
 * CheckInactiveUsersAsync selects active users whose last login and last modification are both on
 * or before the cutoff. It marks each one inactive, queues a warning audit log and tells that
 * user's SignalR connections to end the session. All changes are written by one SaveChangesAsync
 * at the end, so the session messages go out before the deactivation is stored.
 */
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Services
{
    public class InactivityChecker
    {
        private readonly ValvarelDbContext _context;
        private readonly IHubContext<SessionManagementHub> _hubContext;

        public InactivityChecker(ValvarelDbContext context, IHubContext<SessionManagementHub> hubContext)
        {
            _context = context;
            _hubContext = hubContext;
        }

        public async Task CheckInactiveUsersAsync()
        {
            var maxInactivityDaysSetting = await _context.Settings.FirstOrDefaultAsync(s => s.Key == "MaxInactivityDays");
            if (maxInactivityDaysSetting == null || !int.TryParse(maxInactivityDaysSetting.Value, out var maxInactivityDays) || maxInactivityDays <= 0)
            {
                return; // Inactivity checking is disabled or setting is invalid
            }

            // For example, with 30 days, a user who last logged in 45 days ago but was modified 10
            // days ago stays active, because both times must be on or before the cutoff.
            var cutoffDate = DateTime.UtcNow.AddDays(-maxInactivityDays);

            var inactiveUsers = await _context.Users
                .Where(u => u.IsActive && (u.LastLoginTime <= cutoffDate && u.ModificationTime <= cutoffDate))
                .ToListAsync();

            foreach (var user in inactiveUsers)
            {
                // Plain users with no CreatedByUserId are skipped. Users of every other role, and
                // plain users created by someone, are deactivated.
                if (user.Role == UserRole.User)
                {
                    if (!user.CreatedByUserId.HasValue)
                    {
                        continue;
                    }
                }
                user.IsActive = false;
                var auditLog = new AuditLog
                {
                    AuditLogActionType = AuditLogActionType.InactiveUser,
                    AuditLogSeverity = AuditLogSeverity.Warning,
                    AuditLogDomain = AuditLogDomain.User,
                    Role = UserRole.System,
                    Details = $"{user.Name}|{user.LastLoginTime}|{user.ModificationTime}"
                };
                _context.AuditLogs.Add(auditLog);

                // The message is addressed by the user's Id as text, so it reaches only
                // connections whose SignalR user identifier is that Id.
                await _hubContext.Clients.User(user.Id.ToString()).SendAsync("TerminateSession");
            }

            await _context.SaveChangesAsync();
        }
    }
}
