using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Graphs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Report;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Report paging (LoopIt) and the permission filters that limit a query to the devices of the
    /// given groups and of every group below them.
    /// </summary>
    public static class ExpressionHelper
    {
        /// <summary>
        /// Rows in one part of a report: Excel and CSV parts hold a hundred thousand rows, PDF and
        /// HTML parts ten thousand, as ValvarelReporter.PrintItPartly counts them.
        /// </summary>
        private static int ChunkSize(ReportExportType reportExportType)
        {
            return reportExportType == ReportExportType.Excel || reportExportType == ReportExportType.Csv
                ? ReportCounter._oneHundredThousand
                : ReportCounter._tenThousand;
        }

        /// <summary>
        /// The ordering clause appended to a raw report query: descending on the column, and with
        /// a loop the OFFSET/FETCH window of part "counter".
        /// </summary>
        public static string LoopIt(string orderColumn, int counter, bool isThereLoop)
        {
            return LoopIt(orderColumn, counter, isThereLoop, ReportExportType.Excel);
        }

        public static string LoopIt(string orderColumn, int counter, bool isThereLoop, ReportExportType reportExportType)
        {
            var orderBy = $" ORDER BY \"{orderColumn}\" DESC";
            if (!isThereLoop)
            {
                return orderBy;
            }
            var size = ChunkSize(reportExportType);
            return orderBy + $" OFFSET {counter * size} ROWS FETCH NEXT {size} ROWS ONLY";
        }

        public static IQueryable<T> LoopIt<T>(this IQueryable<T> query, int counter, bool isThereLoop)
        {
            return LoopIt(query, counter, isThereLoop, ReportExportType.Excel);
        }

        public static IQueryable<T> LoopIt<T>(this IQueryable<T> query, int counter, bool isThereLoop, ReportExportType reportExportType)
        {
            if (!isThereLoop)
            {
                return query;
            }
            var size = ChunkSize(reportExportType);
            return query.Skip(counter * size).Take(size);
        }

        public static IEnumerable<T> LoopIt<T>(this IEnumerable<T> source, int counter, bool isThereLoop)
        {
            return LoopIt(source, counter, isThereLoop, ReportExportType.Excel);
        }

        public static IEnumerable<T> LoopIt<T>(this IEnumerable<T> source, int counter, bool isThereLoop, ReportExportType reportExportType)
        {
            if (source == null || !isThereLoop)
            {
                return source;
            }
            var size = ChunkSize(reportExportType);
            return source.Skip(counter * size).Take(size);
        }

        /// <summary>
        /// The given groups and all their descendants, read from the group tree.
        /// </summary>
        internal static List<Guid?> GetGroupIdsWithChildren(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds)
        {
            var root = new GroupGraphBuilder().Build(dbContext.Groups.AsNoTracking().ToList());
            return groupIds.Select(root.FindRecursive).Where(x => x != null)
                .SelectMany(x => x.DescendantsAndSelf()).Select(x => x.Id).Distinct().ToList();
        }

        /// <summary>
        /// The filter that the given expression makes from the ids of the groups and their
        /// descendants; null (no filter) when no group list is given.
        /// </summary>
        private static Expression<Func<T, bool>> GroupFilter<T>(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, Func<List<Guid?>, Expression<Func<T, bool>>> filter)
        {
            return groupIds == null ? null : filter(GetGroupIdsWithChildren(dbContext, groupIds));
        }

        public static Expression<Func<Device, bool>> DevicesCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<Device>(dbContext, groupIds, ids => x => ids.Contains(x.GroupId));
        }

        public static Expression<Func<Agent, bool>> AgentsCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<Agent>(dbContext, groupIds, ids => x => ids.Contains(x.Device.GroupId));
        }

        public static Expression<Func<FileScanLogEntry, bool>> FileScanLogEntryCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<FileScanLogEntry>(dbContext, groupIds, ids => x => ids.Contains(x.Agent.Device.GroupId));
        }

        public static Expression<Func<UrlScanLogEntry, bool>> UrlScanLogEntryCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<UrlScanLogEntry>(dbContext, groupIds, ids => x => ids.Contains(x.Agent.Device.GroupId));
        }

        public static Expression<Func<FirewallLog, bool>> FirewallLogEntryCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<FirewallLog>(dbContext, groupIds, ids => x => ids.Contains(x.Agent.Device.GroupId));
        }

        public static Expression<Func<IoCLog, bool>> IoCLogEntryCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<IoCLog>(dbContext, groupIds, ids => x => ids.Contains(x.Agent.Device.GroupId));
        }

        public static Expression<Func<InstalledApplication, bool>> InstalledApplicationCreateWhereExpressionForGroupId(ValvarelDbContext dbContext, IEnumerable<Guid> groupIds, string culture = null)
        {
            return GroupFilter<InstalledApplication>(dbContext, groupIds, ids => x => ids.Contains(x.Device.GroupId));
        }

        public static Expression<Func<InstalledApplication, bool>> InstalledApplicationCreateWhereExpressionForDeviceId(ValvarelDbContext dbContext, IEnumerable<Guid> deviceIds, string culture = null)
        {
            if (deviceIds == null)
            {
                return null;
            }
            var ids = deviceIds.Select(x => (Guid?)x).ToList();
            return x => ids.Contains(x.DeviceId);
        }

        /// <summary>
        /// The raw SQL form of the group filter over scan log rows. As a join (isJoin) it goes
        /// right after "FROM ... F" and keeps the rows of F whose agent's device is in the groups;
        /// otherwise it is a condition on the row's AgentId, opened with AND when the query already
        /// has a WHERE (isWhereExists), else with WHERE. The group ids are written into the text as
        /// literals, since the callers append the fragment to a query they run without parameters.
        /// </summary>
        public static string CreateWhereCondition(ValvarelDbContext dbContext, List<Guid> groupIds, bool isWhereExists = false, bool isJoin = false)
        {
            var ids = GetGroupIdsWithChildren(dbContext, groupIds ?? new List<Guid>());
            // No group: a list that matches nothing, so the filter never widens the result.
            var idList = ids.Any() ? string.Join(", ", ids.Select(x => $"'{x.Value}'")) : $"'{Guid.Empty}'";
            if (isJoin)
            {
                return $" INNER JOIN \"Agents\" PA ON PA.\"Id\" = F.\"AgentId\" INNER JOIN \"Devices\" PD ON PD.\"Id\" = PA.\"DeviceId\" AND PD.\"GroupId\" IN ({idList}) ";
            }
            var condition = $"\"AgentId\" IN (SELECT PA.\"Id\" FROM \"Agents\" PA INNER JOIN \"Devices\" PD ON PD.\"Id\" = PA.\"DeviceId\" WHERE PD.\"GroupId\" IN ({idList}))";
            return (isWhereExists ? " AND " : " WHERE ") + condition;
        }

        public static string CreateWhereCondition(ValvarelDbContext dbContext, List<PermittedGroup> permittedGroups, bool isWhereExists = false, bool isJoin = false)
        {
            return CreateWhereCondition(dbContext, permittedGroups?.Select(x => x.GroupId).ToList(), isWhereExists, isJoin);
        }
    }
}
