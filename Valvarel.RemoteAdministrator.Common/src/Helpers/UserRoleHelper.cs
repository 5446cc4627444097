using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// The console-user admin check that the console (through UserHelper) and the agent service share.
    /// </summary>
    public static class UserRoleHelper
    {
        public static async Task<UserHelperResponse> CheckUserAdmin(ValvarelDbContext dbContext, Guid? userId)
        {
            if (!userId.HasValue)
            {
                return await Task.FromResult<UserHelperResponse>(new UserHelperResponse(false, "userNotFound", false));
            }

            var user = await dbContext.Users.FirstOrDefaultAsync(x => x.Id == userId);

            if (user == null)
            {
                return await Task.FromResult<UserHelperResponse>(new UserHelperResponse(false, "userNotFound", false));
            }

            if (user.Role == UserRole.Administrator)
            {
                return await Task.FromResult<UserHelperResponse>(new UserHelperResponse(true, string.Empty, true));
            }
            else if (user.PermittedGroups == null || !user.PermittedGroups.Any())
            {
                return await Task.FromResult(new UserHelperResponse(false, string.Empty, true));
            }

            return await Task.FromResult(new UserHelperResponse(false, string.Empty, false));
        }
    }
}
