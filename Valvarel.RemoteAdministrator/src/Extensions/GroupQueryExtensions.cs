using System;
using System.Linq;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions
{
    /// <summary>
    /// Group queries read from the group tree (the groups and all their descendants).
    /// </summary>
    public static class GroupQueryExtensions
    {
        /// <summary>
        /// The group and all its subgroups; every group when groupId is null.
        /// </summary>
        public static IQueryable<Group> GetSubGroupsList(this ValvarelDbContext dbContext, Guid? groupId)
        {
            if (!groupId.HasValue)
                return dbContext.Groups;

            var ids = ExpressionHelper.GetGroupIdsWithChildren(dbContext, new[] { groupId.Value });
            return dbContext.Groups.Where(x => ids.Contains((Guid?)x.Id));
        }

        /// <summary>
        /// The groups among these that the user's permitted groups, or their subgroups, include.
        /// </summary>
        public static IQueryable<Group> GetGroupsUserCanAccess(this IQueryable<Group> groups, ValvarelDbContext dbContext, User user)
        {
            var ids = ExpressionHelper.GetGroupIdsWithChildren(dbContext, user.PermittedGroups.Select(x => x.GroupId));
            return groups.Where(x => ids.Contains((Guid?)x.Id));
        }
    }
}
