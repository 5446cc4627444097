/*
 * Fills in UserId on audit log rows that carry only a user name, working through the table in
 * batches until no such row is left.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Language = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class AuditLogHelper
    {
        public static async Task CorrectAuditLogs()
        {
            try
            {
                DbContextOptionsBuilder<ValvarelDbContext> optionBuilder = new();
                optionBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
                // Each pass groups up to 1000 rows by name, so the user lookup runs once per
                // distinct name. The context is created anew on every pass, so each one starts
                // with an empty change tracker.
                while (true)
                {
                    using var dbContext = new ValvarelDbContext(optionBuilder.Options, null);
                    var auditLogs = await dbContext.AuditLogs.Where(x => x.UserId == null && !string.IsNullOrEmpty(x.UserName)).Take(1000).ToListAsync();
                    if (!auditLogs.Any())
                        return;
                    var groupedLogs = auditLogs.GroupBy(x => x.UserName).ToList();
                    foreach (var auditLog in groupedLogs)
                    {
                        var user = await dbContext.Users.FirstOrDefaultAsync(x => x.Name == auditLog.Key);
                        var logsForUser = auditLog.ToList();
                        foreach (var log in logsForUser)
                        {
                            // An unknown name gets Guid.Empty rather than staying null. The row
                            // then no longer matches the query, so the loop cannot fetch it again
                            // and again.
                            if (user == null)
                                log.UserId = Guid.Empty;
                            else
                                log.UserId = user.Id;
                        }
                    }
                    await dbContext.SaveChangesAsync();
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.GetExceptionMessage(ex, Language.English);
            }
        }
    }
}
