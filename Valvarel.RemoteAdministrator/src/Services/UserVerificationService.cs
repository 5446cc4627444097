/*
 * Changes a user's email and verification flag and records the change. UpdateUserVerificationAsync
 * returns false without writing anything when the Id is unknown. Otherwise it saves the user
 * first, then hands the audit entry and the user to CreateAuditLogAsync.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Services
{
    public class UserVerificationService
    {
        private readonly ValvarelDbContext _context;

        public UserVerificationService(ValvarelDbContext context)
        {
            _context = context;
        }

        public async Task<bool> UpdateUserVerificationAsync(Guid userId, string newEmail, bool isVerified, long? hostAddress)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
            {
                return false;
            }

            user.Email = newEmail;
            user.IsVerified = isVerified;
            // Refreshing ModificationTime also restarts the idle window that InactivityChecker
            // measures, since that check needs both the login and the modification time to be past
            // its cutoff.
            user.ModificationTime = DateTime.UtcNow;
            var auditLog = new AuditLog
            {
                HostAddress = hostAddress,
                AuditLogActionType = AuditLogActionType.UpdateUserVerification,
                AuditLogDomain = AuditLogDomain.User,
                AuditLogSeverity = AuditLogSeverity.Information,
                Details = user.Name + "|" + newEmail
            };

            // The audit log is not added to the context before this save, so it is written only
            // through CreateAuditLogAsync afterwards.
            await _context.SaveChangesAsync();
            await _context.CreateAuditLogAsync(auditLog, user);
            return true;
        }
    }
}
