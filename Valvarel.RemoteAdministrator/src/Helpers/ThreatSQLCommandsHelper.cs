/*
 * Builds T-SQL text for threat reports from the file-scan and URL-scan log tables. Each method
 * counts log entries per threat, meaning its reports and the distinct agents that reported it, and
 * joins those counts to the Threats table. The report type picks the date or action filter and,
 * for file threats, the ordering and limit. Filters are written straight into the returned string
 * as literals, and the caller runs it.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Collections.Generic;
using System.Globalization;


namespace Valvarel.RemoteAdministrator.Helpers
{
    public class ThreatSQLCommandsHelper
    {
        public static string GetFileThreatsSQLCommands(ValvarelDbContext dbContext, bool isPermitted, List<Guid> permittedGroupsIds, ReportType type = ReportType.Undefined)
        {
            var thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
            // The thirty-day cutoff is turned into text with the culture named by the database
            // setting, because it goes into the SQL as a quoted literal and not as a parameter.
            var culture = new CultureInfo(ValvarelWebHost.GetDatabaseCultureFormat());
            var formattedDate = thirtyDaysAgo.ToString(culture);

            string permissionFilter = string.Empty;
            if (isPermitted)
            {
                // When isPermitted is true, the group filter text is placed right after the FROM
                // line and ahead of any WHERE clause.
                permissionFilter = ExpressionHelper.CreateWhereCondition(dbContext, permittedGroupsIds, false, true);
            }

            var conditions = new List<string>();

            // Only these report types and QuarantineLast30Days filter the rows; any other type,
            // such as TopFileThreats or Undefined, counts every log entry ever recorded.
            if (type == ReportType.InfectedFileAction ||
                type == ReportType.FileThreatsLast30Days)
            {
                conditions.Add($"F.DetectedAt > '{formattedDate}'");
            }
            else if (type == ReportType.QuarantineLast30Days)
            {
                // The action is compared with the integer value of ScanAction.Quarantine, written
                // as a quoted literal.
                conditions.Add($"F.Action = '{(int)ScanAction.Quarantine}' AND F.DetectedAt > '{formattedDate}'");
            }

            // With no conditions the WHERE clause is left out entirely, rather than written as an
            // empty "WHERE".
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            string orderClause;
            if (type == ReportType.TopFileThreats || type == ReportType.ManagedCompanyFileThreats)
            {
                // OFFSET/FETCH only works after an ORDER BY, so these two types return the 10
                // threats with the most reports.
                orderClause = "ORDER BY ReportCount DESC OFFSET 0 ROWS FETCH NEXT 10 ROWS ONLY";
            }
            else
            {
                orderClause = "ORDER BY T.CreationTime";
            }

            string sqlCommand = $@"
SELECT 
    T.Id,
    T.Name,
    T.CreationTime AS FirstSeenTime, 
    T.ModificationTime AS LastSeenTime, 
    C.ReportCount, 
    C.AffectedDeviceCount,
    T.ThreatType
FROM (
    SELECT 
        F.ThreatId, 
        COUNT(*) AS ReportCount, 
        COUNT(DISTINCT F.AgentId) AS AffectedDeviceCount
    FROM FileScanLogEntries F WITH (NOLOCK)
    {permissionFilter}
    {whereClause}
    GROUP BY F.ThreatId
) AS C
INNER JOIN Threats T WITH (NOLOCK) ON T.Id = C.ThreatId
{orderClause}";

            return sqlCommand;
        }


        public static string GetUrlThreatsSQLCommands(ValvarelDbContext dbContext, bool isPermitted, List<Guid> permittedGroupsIds, ReportType type = ReportType.Undefined)
        {
            var thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
            var culture = new CultureInfo(ValvarelWebHost.GetDatabaseCultureFormat());
            var formattedDate = thirtyDaysAgo.ToString(culture);

            string permissionFilter = string.Empty;
            if (isPermitted)
            {
                permissionFilter = ExpressionHelper.CreateWhereCondition(dbContext, permittedGroupsIds, false, true);
            }

            string whereClause = string.Empty;
            // Only ThreatsLast30Days limits URL threats by date, not FileThreatsLast30Days, and
            // URL results are never limited in number.
            if (type == ReportType.ThreatsLast30Days)
            {
                whereClause = $"WHERE F.DetectedAt > '{formattedDate}'";
            }

            string sqlCommand = $@"
SELECT 
    T.Id,
    T.Name,
    T.CreationTime AS FirstSeenTime, 
    T.ModificationTime AS LastSeenTime, 
    C.ReportCount, 
    C.AffectedDeviceCount,
    T.ThreatType
FROM (
    SELECT 
        F.ThreatId, 
        COUNT(*) AS ReportCount, 
        COUNT(DISTINCT F.AgentId) AS AffectedDeviceCount
    FROM UrlScanLogEntries F WITH (NOLOCK)
    {permissionFilter}
    {whereClause}
    GROUP BY F.ThreatId
) AS C
INNER JOIN Threats T WITH (NOLOCK) ON T.Id = C.ThreatId
ORDER BY T.CreationTime";

            return sqlCommand;
        }
    }
}
