/*
 * Builds the "filtered groups" label for a report description by looking up group names in the
 * database. Init stores a connection string in static state, so it must run before
 * GetFilteredGroupsName. Each call then opens its own context and, when group ids are present,
 * passes them to the private formatter. The formatter joins the names and wraps them for the
 * export type and culture.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class ReportDescriptionHelper
    {
        /// <summary>
        /// Shared by all calls and set only through Init.
        /// </summary>
        static string? _connectionString;
        public static void Init(string connectionString)
        {
            _connectionString = connectionString;
        }
        public static string? GetFilteredGroupsName(ReportCreation reportCreation, ReportExportType reportExportType)
        {
            DbContextOptionsBuilder<ValvarelDbContext> dbContextOptionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            dbContextOptionsBuilder.UseCustomContextOptionBuilder(_connectionString);

            using ValvarelDbContext _db = new ValvarelDbContext(dbContextOptionsBuilder.Options, null);
            {
                // A null or empty id list returns null without querying.
                if (reportCreation.GroupIds != null && reportCreation.GroupIds.Any())
                {
                    {
                        return GetFilteredGroupsNameOperation(_db, reportCreation, reportExportType, reportCreation.GroupIds);
                    }
                }
            }
            return null;
        }
        private static string? GetFilteredGroupsNameOperation(
           ValvarelDbContext dbContext,
           ReportCreation reportCreation,
           ReportExportType reportExportType,
           List<Guid> ids
          )
        {
            var groupName = "";
            foreach (var groupId in ids)
            {
                // Each id runs its own query. Ids "A","B" named "Ops","Dev" build " Ops, Dev,".
                groupName = groupName + " " + dbContext.Groups.FirstOrDefault(x => x.Id == groupId)?.Name !?? string.Empty;
                groupName = groupName + ",";
            }
            // Drops the trailing comma: " Ops, Dev,"→" Ops, Dev". This relies on the caller
            // passing at least one id.
            groupName = groupName[..^1];


            // HTML and PDF get a bold label; Excel and Word get plain text; other types return
            // null.
            if (reportExportType == ReportExportType.Html || reportExportType == ReportExportType.Pdf)
            {
                // Every culture other than English gets the non-English label.
                if (reportCreation.Culture != Language.English)
                {
                    return "<b>" + "Filtrelenen Gruplar" + ":</b> " + groupName;
                }
                else
                {
                    return "<b>" + "Filtered Groups" + ":</b> " + groupName;
                }
            }
            else if (reportExportType == ReportExportType.Excel || reportExportType == ReportExportType.Word)
            {
                if (reportCreation.Culture != Language.English)
                {
                    return "Filtrelenen Gruplar" + ": " + groupName;
                }
                else
                {
                    return "Filtered Groups" + ": " + groupName;
                }
            }
            return null;
        }
    }
}
