using System.Linq.Expressions;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Builds the where-expressions that the controllers and helpers apply to their queries.
    /// </summary>
    public static partial class ExpressionHelper
    {
        /// <summary>
        /// Devices that sit in one of the given groups. A null id list gives null, which the
        /// callers take as "no filter".
        /// </summary>
        public static Expression<Func<Device, bool>> DevicesCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture)
        {
            if (groupIds == null)
            {
                return null;
            }

            var ids = groupIds.ToList();
            return x => x.GroupId != null && ids.Contains(x.GroupId.Value);
        }
    }
}
