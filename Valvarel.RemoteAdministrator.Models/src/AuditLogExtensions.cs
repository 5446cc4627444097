using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Models;

public static class AuditLogExtensions
{
    /// <summary>
    /// Stamps the entry with the user it concerns (or, for a public API call, the masked key that
    /// the caller already wrote into its details) and saves it.
    /// </summary>
    public static async Task CreateAuditLogAsync(this ValvarelDbContext context, AuditLog auditLog, User performedOnUser = null, string apiKey = null)
    {
        if (performedOnUser != null)
        {
            auditLog.UserId = performedOnUser.Id;
            auditLog.UserName = performedOnUser.Name;
            auditLog.Role = performedOnUser.Role;
        }
        else if (!string.IsNullOrEmpty(apiKey) && string.IsNullOrEmpty(auditLog.UserName))
        {
            auditLog.UserName = "API";
        }

        context.AuditLogs.Add(auditLog);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The same as CreateAuditLogAsync, for callers that are not async.
    /// </summary>
    public static void CreateAuditLog(this ValvarelDbContext context, AuditLog auditLog, User performedOnUser = null, string apiKey = null)
    {
        context.CreateAuditLogAsync(auditLog, performedOnUser, apiKey).GetAwaiter().GetResult();
    }
}
