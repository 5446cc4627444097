/*
 * Builds the HTML markup for a report export: GetValues picks one branch per report type, queries
 * the database through GetReportQuery and the supplied context, and appends table rows (or whole
 * tables for a few types) to a StringBuilder that it returns. Most rows come from
 * GetStringByColumnName, which reads one property per selected column by reflection and
 * HTML-encodes the value through Encode. Some branches instead remove a column from the selected
 * list and write that cell by hand, which decides where the cell lands in the row. The static
 * mapper set by Init is shared by every call and must be set before the Threats, AgentNotInstalled
 * and AuditLogs branches run. Several threat branches briefly change reportCreation.ReportType to
 * fetch a second query, then set it back.
 */
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Report
{
    /// <summary>
    /// All members are static, so the class holds no per-report state beyond the mapper shared
    /// across every caller.
    /// </summary>
    public class PDFExporter
    {
        /// <summary>
        /// Shared AutoMapper instance used for ProjectTo and Map calls; it stays null until Init is
        /// called.
        /// </summary>
        private static IMapper _mapper;
        /// <summary>
        /// Stores the mapper for later exports; a second call replaces the instance for all later
        /// calls.
        /// </summary>
        public static void Init(IMapper mapper)
        {
            _mapper = mapper;
        }
        /// <summary>
        /// Returns HTML for one report: counter, isThereLoop and the export type are handed to
        /// ExpressionHelper.LoopIt in most branches, and userId selects the requesting user. A
        /// report type with no matching case returns an empty builder. Several branches reassign
        /// reportCreation.ReportType while they run, so the caller's object is changed until the
        /// branch restores it.
        /// </summary>
        internal static StringBuilder GetValues(ReportCreation reportCreation, int counter, bool isThereLoop, 
            ValvarelDbContext dbContext, Guid? userId = null)
        {
            // Cut-off used only by the ThreatsLast30Days branch, computed once before the switch.
            DateTime thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
            StringBuilder sb = new();
            // Picks the first column setting whose type maps to the requested report type; it is
            // null when no settings list was sent or none matches.
            var columnsInfo = reportCreation.ReportColumnsInfo?.FirstOrDefault(x => x.ReportType.GetReportType() == reportCreation.ReportType);
            // User is null when userId is null or no row matches; later branches fall back to
            // default cultures in that case.
            User user = dbContext.Users.FirstOrDefault(x => x.Id == userId);
            // Without a saved column setting, every column the template lists for this report type
            // is used, in template order.
            List<ReportColumnName> columns =
            columnsInfo?.Columns ?? Helpers.ReportsTitleTemplate.ColumnNamesEn.Where(x => x.ReportType == reportCreation.ReportType)
                   .Select(x => x.ReportColumnName).ToList();
            // Only one case runs per call, so the reassignments of the columns list inside a case
            // never affect another report type.
            switch (reportCreation.ReportType)
            {
                case ReportType.ContinuingThreatsInReport:
                    {
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);
                        // The query text is extended by ExpressionHelper.LoopIt using the
                        // ReportCount column name together with counter, isThereLoop and the
                        // export type, before it is executed.
                        query += ExpressionHelper.LoopIt("ReportCount", counter, isThereLoop, reportCreation.ReportExportType);
                        IEnumerable<ThreatDto> threats = dbContext.Database.GetModelFromQuery<ThreatDto>(query);
                        foreach (ThreatDto threat in threats)
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        break;
                    }
                // Same flow as the previous case: query text, LoopIt suffix on ReportCount, then
                // one row per ThreatDto.
                case ReportType.MalwareRemovalFailedReport:
                    {
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);
                        query += ExpressionHelper.LoopIt("ReportCount", counter, isThereLoop, reportCreation.ReportExportType);
                        IEnumerable<ThreatDto> threats = dbContext.Database.GetModelFromQuery<ThreatDto>(query);

                        foreach (ThreatDto threat in threats)
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        break;
                    }
                case ReportType.InfectedDevicesReport:
                    {
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);
                        // Here the LoopIt suffix is built on LastSeenTime instead of ReportCount.
                        query += ExpressionHelper.LoopIt("LastSeenTime", counter, isThereLoop, reportCreation.ReportExportType);
                        IEnumerable<ThreatDto> threats = dbContext.Database.GetModelFromQuery<ThreatDto>(query);
                        foreach (ThreatDto threat in threats)
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        break;
                    }
                // Both types merge a threat query with a file-threat query; ThreatDetails then
                // writes ordered rows, while ThreatByAgentsInDetail writes one table per selected
                // threat listing the agents that reported it.
                case ReportType.ThreatDetails:
                case ReportType.ThreatByAgentsInDetail:
                    {
                        ReportType reportType = reportCreation.ReportType;
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);
                        IEnumerable<ThreatDto> firstResult = null;

                        // Any on a string is true when it has at least one character, so an empty
                        // query skips the call and firstResult stays null.
                        if (query.Any())
                        {
                            // The filter value, or an empty string when no filter was sent, is
                            // passed alongside the query text.
                            firstResult = dbContext.Database.GetModelFromQuery<ThreatDto>(query, reportCreation.ReportByFilter?.FilterValue ?? string.Empty);
                        }

                        // The type is switched to FileThreats only so GetReportQuery builds the
                        // file-threat query; it is restored below before the type is checked
                        // again.
                        reportCreation.ReportType = ReportType.FileThreats;
                        string queryForThreatNames = GetReportQuery.Get<string>(reportCreation, dbContext);

                        // When both queries exist and the first gave rows, the two results are
                        // merged; when only the second can help, its rows replace the first
                        // result. Example: first query returns no rows and the second query text
                        // is non-empty, so firstResult becomes the second query's rows alone.
                        if (queryForThreatNames.Any() && firstResult != null && firstResult.Any())
                        {
                            var secondResult = dbContext.Database.GetModelFromQuery<ThreatDto>(queryForThreatNames, reportCreation.ReportByFilter?.FilterValue ?? string.Empty);
                            // Union drops items its equality comparison treats as duplicates, so a
                            // threat found by both queries can appear once.
                            firstResult = firstResult.Union(secondResult);
                        }
                        else if (queryForThreatNames.Any())
                        {
                            firstResult = dbContext.Database.GetModelFromQuery<ThreatDto>(queryForThreatNames, reportCreation.ReportByFilter?.FilterValue ?? string.Empty);
                        }

                        // LoopIt runs on the merged sequence, after the union and before any
                        // ordering or threat selection.
                        firstResult = ExpressionHelper.LoopIt(firstResult, counter, isThereLoop, reportCreation.ReportExportType);
                        // Restoring the type must happen before the check below, otherwise both
                        // report types would be treated as FileThreats and fall to the generic
                        // path.
                        reportCreation.ReportType = reportType;

                        // This branch ends with its own break, so the ordered generic rows further
                        // down are written only for ThreatDetails.
                        if (reportCreation.ReportType == ReportType.ThreatByAgentsInDetail)
                        {
                            // Only threats whose Id is in the user's selection are kept.
                            firstResult = firstResult.Where(x => reportCreation.SelectedThreats.Contains(x.Id));
                            List<string> anyHeader = ReportsTitleTemplate.GetOnlyHeaders<List<string>>(ReportType.ThreatByAgentsInDetail, ReportExportType.Pdf, columnsInfo, reportCreation.Culture);

                            // With no selected threat left, nothing is appended and the builder
                            // stays empty.
                            if (firstResult == null || !firstResult.Any())
                                break;
                            // Labels are Turkish only for Language.Turkish; any other culture gets
                            // the English text.
                            var deviceNameValue = reportCreation.Culture == Language.Turkish ? "Cihaz Adı" : "DeviceName";
                            var locationValue = reportCreation.Culture == Language.Turkish ? "Konum" : "Location";

                            var ipAddressValue = reportCreation.Culture == Language.Turkish ? "IP Adresi" : "IP Address";
                            var reportCountValue = reportCreation.Culture == Language.Turkish ? "Raporlanma Sayısı" : "Report Count";
                            var firstSeenTimeValue = reportCreation.Culture == Language.Turkish ? "İlk Görülme Zamanı (UTC)" : "First Seen Time (UTC)";
                            var lastSeenTimeValue = reportCreation.Culture == Language.Turkish ? "Son Görülme Zamanı (UTC)" : "Last Seen Time (UTC)";
                            foreach (var threat in firstResult)
                            {
                                // Agent ids from URL and file scan logs for this threat are
                                // merged; Union means an agent seen in both logs is listed once.
                                var agentsIds =
                                dbContext.UrlScanLogEntries.Where(x => threat.Id == x.ThreatId).Select(x => x.AgentId)        
                                    .Union(dbContext.FileScanLogEntries.Where(x => threat.Id == x.ThreatId).Select(x => x.AgentId));
                                // Each threat gets its own table, with the name and first/last
                                // seen times in the head and a page break after it, so every
                                // threat starts a new page.
                                sb.Append($"<table style =\"page-break-after: always;\"  class=\"table table-bordered\">\n" +
                                       $"<thead style=\"background-color: #efefef\"><tr><th  colspan=\"4\" style=\"font-size: 20px\">{Encode(threat.Name)}</th></tr>\n" +
                                                 $"<tr><th  colspan=\"2\" style=\"font-size: 14px\">{firstSeenTimeValue}-{threat.FirstSeenTime} </th> <th colspan=\"2\" style=\"font-size: 14px\"> {lastSeenTimeValue}-{threat.LastSeenTime}</th></tr>\n</thead>" +
                                                 $"<tr>\n<th>{deviceNameValue}</th>\n<th>{locationValue}</th>\n<th>{ipAddressValue}</th>\n<th>{reportCountValue}</th>\n</tr>\n");
                                // The agent ids query is enumerated per threat, so the database is
                                // queried once per threat and then several times per agent.
                                foreach (var agentId in agentsIds)
                                {
                                    // Loads the agent with its device so the device's name and IP
                                    // address can fill the row.
                                    var device = dbContext.Agents.Include(x => x.Device).FirstOrDefault(x => x.Id == agentId).Device;
                                    var fileScanLogEntries = dbContext.FileScanLogEntries.Where(x => x.AgentId == agentId && threat.Id == x.ThreatId).Distinct();
                                    var urlScanlogentries = dbContext.UrlScanLogEntries.Where(x => x.AgentId == agentId && threat.Id == x.ThreatId).Distinct();

                                    // If the agent reported the threat through file scans, the
                                    // first file entry's location is shown; otherwise a URL label
                                    // is shown. That label follows the requesting user's Culture
                                    // rather than reportCreation.Culture: only "en" gives the
                                    // English text, and a missing user gives the Turkish one.
                                    var locationVal =
                                    fileScanLogEntries.Count() != 0 ? fileScanLogEntries.FirstOrDefault()?.Location : user is { Culture: "en" } ? "URL Thread" : "URL Tehditi";
                                    // File-scan count wins when non-zero. Example: 3 file entries
                                    // and 2 URL entries show 3; 0 file entries and 2 URL entries
                                    // show 2.
                                    var reportCountVal =
                                    fileScanLogEntries.Count() != 0 ? fileScanLogEntries.Count() : urlScanlogentries.Count();
                                    // Device name, location and IP are HTML-encoded; the count is
                                    // a number and written as is.
                                    sb.Append($"<tr>\n<td>{Encode(device.Name)}</td>\n<td>{Encode(locationVal)}</td>\n<td>{Encode(device.HostAddressIpAddress)}</td>\n" +
                                              $"<td>{reportCountVal}</td>\n</tr>\n");
                                }

                                // Each threat table is closed before the next one opens.
                                sb.Append("</table>");
                            }

                            break;
                        }

                        // ThreatDetails with no merged rows writes nothing.
                        if (firstResult == null || !firstResult.Any())
                            break;

                        // Rows are written from highest ReportCount down.
                        firstResult = firstResult.OrderByDescending(x => x.ReportCount);

                        foreach (ThreatDto threat in firstResult)
                        {
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        }

                        break;
                    }
                // Merges the threat query and the file-threat query, then keeps the ten threats
                // with the highest ReportCount.
                case ReportType.TopThreats:
                    {

                        // Despite its name, this variable holds the threat query text for the
                        // TopThreats type.
                        string topDevices = GetReportQuery.Get<string>(reportCreation, dbContext);
                        IEnumerable<ThreatDto> firstResult = null;

                        if (topDevices.Any())
                        {
                            firstResult = dbContext.Database.GetModelFromQuery<ThreatDto>(topDevices);
                        }


                        // Temporarily set so GetReportQuery returns the file-threat query; set
                        // back below.
                        reportCreation.ReportType = ReportType.FileThreats;
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);

                        // Same merge rule as the detail branch: union when both sides exist and
                        // the first has rows, otherwise the second query's rows replace the first.
                        if (query.Any() && firstResult != null && firstResult.Any())
                        {
                            var result = dbContext.Database.GetModelFromQuery<ThreatDto>(query);
                            firstResult = firstResult.Union(result);
                        }
                        else if (query.Any())
                        {
                            firstResult = dbContext.Database.GetModelFromQuery<ThreatDto>(query);
                        }

                        // Restored right after the second query is built, before rows are written.
                        reportCreation.ReportType = ReportType.TopThreats;
                        if (firstResult is { } && firstResult.Any())
                        {
                            // Sorting precedes Take, so the ten highest counts are kept. Example:
                            // 15 merged threats leave the 10 with the largest ReportCount.
                            firstResult = firstResult.OrderByDescending(x => x.ReportCount).Take(10);
                            foreach (ThreatDto threat in firstResult)
                            {
                                sb.Append($"{GetStringByColumnName(columns, threat)}");
                            }
                        }

                        break;
                    }
                // Behaviour logs come newest first, and the DeviceName column is filled with the
                // agent type's name instead of a property value.
                case ReportType.ThreatsBehaviourLogs:
                case ReportType.ThreatsBehaviourLogsInDetail:
                    {
                        IQueryable<ThreatLog> result = GetReportQuery.Get<IQueryable<ThreatLog>>(reportCreation, dbContext).OrderByDescending(x => x.DetectedAt).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);

                        // Checked once before the loop so the flag stays true after the column is
                        // removed from the list on the first row.
                        var deviceIncluded = columns.Any(x => x == ReportColumnName.DeviceName);
                        foreach (ThreatLog threatLog in result)
                        {
                            if (deviceIncluded)
                            {
                                // Removal runs on each row, but after the first row there is
                                // nothing left to remove, so the list is the same for every row.
                                columns = columns.Where(x => x != ReportColumnName.DeviceName).ToList();
                            }

                            sb.Append($"<tr>\n");
                            sb.Append($"{GetStringByColumnName(columns, threatLog, false)}");
                            if (deviceIncluded)
                                sb.Append($"<td>{threatLog.AgentType.GetNameString()}</td>\n");
                            sb.Append($"</tr>");
                        }

                        break;
                    }
                // Merges the threat query with the FileThreatsLast30Days query, then keeps threats
                // last seen after the thirty-day cut-off, newest first.
                case ReportType.ThreatsLast30Days:
                    {
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);
                        IEnumerable<ThreatDto> firstResult = null;

                        if (query.Any())
                        {
                            firstResult = dbContext.Database.GetModelFromQuery<ThreatDto>(query);
                        }

                        // Temporarily switches the type so GetReportQuery builds the file-threat
                        // query for the same period.
                        reportCreation.ReportType = ReportType.FileThreatsLast30Days;
                        string ipThreatQuery = GetReportQuery.Get<string>(reportCreation, dbContext);

                        if (ipThreatQuery.Any() && firstResult != null && firstResult.Any())
                        {
                            var result = dbContext.Database.GetModelFromQuery<ThreatDto>(ipThreatQuery);
                            firstResult = firstResult.Union(result);
                        }
                        else if (ipThreatQuery.Any())
                        {
                            firstResult = dbContext.Database.GetModelFromQuery<ThreatDto>(ipThreatQuery);
                        }

                        // Restored before the empty check, so an early break still leaves the
                        // caller's type unchanged.
                        reportCreation.ReportType = ReportType.ThreatsLast30Days;
                        if (firstResult == null || !firstResult.Any())
                            break;

                        // Example: a threat last seen 40 days ago is dropped; one seen yesterday
                        // is kept and sorted ahead of older ones.
                        firstResult = firstResult.Where(x => x.LastSeenTime > thirtyDaysAgo).OrderByDescending(x => x.LastSeenTime);
                        // LoopIt runs after filtering and sorting, so it works on the ordered
                        // thirty-day rows.
                        firstResult = ExpressionHelper.LoopIt(firstResult, counter, isThereLoop, reportCreation.ReportExportType);

                        foreach (ThreatDto threat in firstResult)
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        break;
                    }
                // Devices are listed newest-seen first with their agents loaded so the database
                // version can be read.
                case ReportType.NeedUpdate:
                    {
                        IQueryable<Device> result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).OrderByDescending(x => x.LastSeenTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        var versionIncluded = columns.Any(x => x == ReportColumnName.DatabaseVersion);

                        foreach (var value in result)
                        {
                            // Takes the version from the first agent whose DeviceId matches the
                            // device; with no such agent or a null version the cell shows "0".
                            var protectionVersion = value.Agents.FirstOrDefault(x => x.DeviceId == value.Id)?.AntivirusDatabaseVersion ?? "0";

                            if (versionIncluded)
                            {
                                // DatabaseVersion is taken out of the reflected columns and
                                // written as the row's last cell instead.
                                columns = columns.Where(x => x != ReportColumnName.DatabaseVersion).ToList();
                            }

                            sb.Append($"<tr>\n");
                            sb.Append($"{GetStringByColumnName(columns, value, false)}");
                            if (versionIncluded)
                            {
                                // The version text is HTML-encoded like the reflected values.
                                sb.Append($"<td>{Encode(protectionVersion)}</td>\n");
                            }
                            sb.Append($"</tr>");
                        }
                        break;
                    }
                // Agents are listed newest-seen first; AgentType becomes the first cell and State
                // the last, both written as localised names.
                case ReportType.Agents:
                    {
                        IQueryable<Agent> result = GetReportQuery.Get<IQueryable<Agent>>(reportCreation, dbContext).OrderByDescending(x => x.LastSeenTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        // Despite its name, this flag tracks the State column, not a version.
                        var versionIncluded = columns.Any(x => x == ReportColumnName.State);
                        var typeIncluded = columns.Any(x => x == ReportColumnName.AgentType);

                        foreach (var agent in result)
                        {
                            // Both columns are removed before the first row is built, so
                            // GetStringByColumnName never sees them.
                            if (versionIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.State).ToList();
                            }
                            if (typeIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.AgentType).ToList();
                            }
                            sb.Append($"<tr>\n");
                            // Type cell comes before all reflected cells, regardless of where
                            // AgentType sits in the selected columns.
                            if (typeIncluded)
                                sb.Append($"<td>{agent.Type.GetNameString()}</td>\n");
                            sb.Append($"{GetStringByColumnName(columns, agent, false)}");
                            if (versionIncluded)
                            {
                                // State name is localised by reportCreation.Culture.
                                sb.Append($"<td>{agent.State.GetName(reportCreation.Culture)}</td>\n");
                            }
                            sb.Append($"</tr>");
                        }
                        break;
                    }
                // Server tasks are ordered by ModificationTime, newest first; userId is passed so
                // GetReportQuery can build a query for that user.
                case ReportType.ServerTasks:
                    {
                        // The Status and AgentType columns are removed from reflection; their
                        // cells follow the reflected ones with Status first, then the task type.
                        IQueryable<ServerTask> result = GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, userId).OrderByDescending(x => x.ModificationTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        var typeIncluded = columns.Any(x => x == ReportColumnName.AgentType);
                        var statusIncluded = columns.Any(x => x == ReportColumnName.Status);

                        foreach (ServerTask serverTask in result)
                        {
                            if (typeIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.AgentType).ToList();
                            }
                            if (statusIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.Status).ToList();
                            }

                            sb.Append($"<tr>\n");
                            sb.Append($"{GetStringByColumnName(columns, serverTask, false)}");
                            // Order of these two cells is fixed: status, then type, whatever order
                            // the selected columns had.
                            if (statusIncluded)
                            {
                                sb.Append($"<td>{serverTask.Status.GetName(reportCreation.Culture)}</td>\n");
                            }
                            if (typeIncluded)
                            {
                                sb.Append($"<td>{serverTask.Type.GetName(reportCreation.Culture)}</td>\n");
                            }
                            sb.Append($"</tr>\n");
                        }
                        break;
                    }
                // Same row layout as ServerTasks: reflected columns, then status, then task type.
                case ReportType.ServerTasksLast30Days:
                    {
                        IQueryable<ServerTask> result = GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, userId).OrderByDescending(x => x.ModificationTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        var typeIncluded = columns.Any(x => x == ReportColumnName.AgentType);
                        var statusIncluded = columns.Any(x => x == ReportColumnName.Status);

                        foreach (ServerTask serverTask in result)
                        {
                            if (typeIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.AgentType).ToList();
                            }
                            if (statusIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.Status).ToList();
                            }

                            sb.Append($"<tr>\n");
                            sb.Append($"{GetStringByColumnName(columns, serverTask, false)}");
                            if (statusIncluded)
                            {
                                sb.Append($"<td>{serverTask.Status.GetName(reportCreation.Culture)}</td>\n");
                            }
                            if (typeIncluded)
                            {
                                sb.Append($"<td>{serverTask.Type.GetName(reportCreation.Culture)}</td>\n");
                            }
                            sb.Append($"</tr>\n");
                        }
                        break;
                    }
                // Devices with at least one agent whose last contact is older than the ten-day
                // cut-off, newest first.
                case ReportType.ComputersNotConnectedMoreThan10Days:
                    {
                        DateTime tenDaysTime = GeneralVariables.GetTenDaysAgo();
                        // The ten-day filter and the Any check on agents are added on top of
                        // whatever query GetReportQuery returns.
                        IQueryable<Device> result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).Where(x => x.LastSeenTime < tenDaysTime && x.Agents.Any()).OrderByDescending(x => x.LastSeenTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);

                        foreach (Device value in result)
                        {
                            sb.Append($"{GetStringByColumnName(columns, value)}");
                        }

                        break;
                    }
                // Counts devices that have agents into three last-contact buckets and writes one
                // row per bucket.
                case ReportType.LastConnection:
                    {
                        IQueryable<Device> result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).Where(x => x.Agents.Any()).AsQueryable();

                        var oneDayTime = GeneralVariables.GetOneDayAgo();
                        var fourteenDaysTime = GeneralVariables.GetFourTeenDaysAgo();
                        var result1 = new List<DeviceLastConnectionDto>();

                        // First bucket: seen at or after the one-day cut-off.
                        var result1Count = result.Count(x => x.LastSeenTime >= oneDayTime);
                        result1.Add(new DeviceLastConnectionDto { Type = DeviceLastConnectionType.OneDay, Count = result1Count });

                        // Second bucket: seen at or after the fourteen-day cut-off but before the
                        // one-day cut-off. With fourteenDaysTime earlier than oneDayTime, each
                        // device lands in exactly one bucket; a device last seen three days ago is
                        // counted here.
                        result1Count = result.Count(x => x.LastSeenTime >= fourteenDaysTime && x.LastSeenTime < oneDayTime);
                        result1.Add(new DeviceLastConnectionDto { Type = DeviceLastConnectionType.FourteenDays, Count = result1Count });

                        // Third bucket: everything seen before the fourteen-day cut-off.
                        result1Count = result.Count(x => x.LastSeenTime < fourteenDaysTime);
                        result1.Add(new DeviceLastConnectionDto { Type = DeviceLastConnectionType.MoreThanFourteenDays, Count = result1Count });

                        // Buckets are written largest count first, so the row order can change
                        // between exports.
                        var final = result1.OrderByDescending(x => x.Count);

                        // The AgentType column is used to carry the bucket name rather than a
                        // property of the DTO.
                        var typeIncluded = columns.Any(x => x == ReportColumnName.AgentType);
                        foreach (DeviceLastConnectionDto value in final)
                        {
                            if (typeIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.AgentType).ToList();
                            }
                            sb.Append($"<tr>\n");
                            if (typeIncluded)
                            {
                                // Bucket name is the first cell, localised by
                                // reportCreation.Culture.
                                sb.Append($"<td>{value.Type.GetName(reportCreation.Culture)}</td>\n");
                            }

                            // Remaining columns are read by reflection from
                            // DeviceLastConnectionDto, such as Count if it is selected.
                            sb.Append($"{GetStringByColumnName(columns, value, false)} ");

                            sb.Append($"</tr>");
                        }
                        break;
                    }
                // Groups devices by PlatformName and writes one row per platform with its device
                // count, largest count first.
                case ReportType.OperatingSystems:
                    {
                        IQueryable<Device> result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext);
                        // Devices with the same PlatformName, null included, form one group.
                        var groupResult = result.GroupBy(x => x.PlatformName);
                        var groupReport = groupResult.Select(g => new { Name = g.Key, Count = g.Count() }).OrderByDescending(x => x.Count).ToList();
                        foreach (var groupedDevices in groupReport)
                        {
                            // The anonymous type only has Name and Count, so a selected column
                            // matching neither is skipped by GetStringByColumnName.
                            sb.Append($"{GetStringByColumnName(columns, groupedDevices)}");
                        }
                        break;
                    }
                // Both file-threat types share the flow: query text, LoopIt suffix on
                // LastSeenTime, one row per ThreatDto.
                case ReportType.FileThreats:
                case ReportType.FileThreatsLast30Days:
                    {
                        string query = GetReportQuery.Get<string>(reportCreation, dbContext);
                        // The suffix is appended before execution, so the query text itself limits
                        // what is read.
                        query += ExpressionHelper.LoopIt("LastSeenTime", counter, isThereLoop, reportCreation.ReportExportType);
                        IEnumerable<ThreatDto> threats = dbContext.Database.GetModelFromQuery<ThreatDto>(query);

                        foreach (ThreatDto threat in threats)
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        break;
                    }
                // Projects threats to ThreatDto with the shared mapper and keeps the ten with the
                // highest ReportCount; Init must have run before this.
                case ReportType.Threats:
                    {
                        IQueryable<Threat> query = GetReportQuery.Get<IQueryable<Threat>>(reportCreation, dbContext);
                        // ProjectTo, OrderByDescending and Take stay on the IQueryable, so sorting
                        // and the limit of ten are part of the query.
                        IQueryable<ThreatDto> result = query.ProjectTo<ThreatDto>(_mapper.ConfigurationProvider).OrderByDescending(x => x.ReportCount).Take(10);

                        foreach (ThreatDto threat in result)
                        {
                            sb.Append($"{GetStringByColumnName(columns, threat)}");
                        }
                        break;
                    }
                // Four installed-application report types share one query path;
                // PatchNeededApplications adds a filter.
                case ReportType.ApplicationsOnDevices:
                case ReportType.DevicesThatInstalledSpecificApp:
                case ReportType.ApplicationsOnSelectedDevicesAndOrGroups:
                case ReportType.PatchNeededApplications:
                    {
                        // Without an application name, the specific-app report writes no rows.
                        if (reportCreation.InstalledApplicationName == null && reportCreation.ReportType == ReportType.DevicesThatInstalledSpecificApp)
                        {
                            break;
                        }

                        // Sorted by application name and read with AsNoTracking.
                        IQueryable<InstalledApplicationExportDto> result = GetReportQuery.Get<IQueryable<InstalledApplicationExportDto>>(reportCreation, dbContext).OrderBy(x => x.Name).AsQueryable().AsNoTracking();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);

                        // This filter comes after LoopIt, so it works on the rows LoopIt returned
                        // rather than on the full list.
                        if (reportCreation.ReportType == ReportType.PatchNeededApplications)
                        {
                            result = result.Where(x => x.IsPatchNeeded);
                        }

                        foreach (InstalledApplicationExportDto installedApplication in result)
                        {
                            sb.Append($"{GetStringByColumnName(columns, installedApplication)}");
                        }
                        break;
                    }
                // Threat logs newest first; DeviceName is filled with the agent type's name and
                // Action with a localised action text.
                case ReportType.ThreatLogs:
                    {
                        IQueryable<ThreatLogDto> result = GetReportQuery.Get<IQueryable<ThreatLogDto>>(reportCreation, dbContext).OrderByDescending(x => x.DetectedAt).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        var count = result.Count();

                        // The flag is named for type but tracks the DeviceName column, whose cell
                        // holds the agent type's name.
                        var typeIncluded = columns.Any(x => x == ReportColumnName.DeviceName);
                        var thirdPartyAction = columns.Any(x => x == ReportColumnName.Action);
                        foreach (ThreatLogDto threatLogDto in result)
                        {
                            if (typeIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.DeviceName).ToList();
                            }

                            if (thirdPartyAction)
                            {
                                columns = columns.Where(x => x != ReportColumnName.Action).ToList();
                            }

                            sb.Append($"<tr>\n");
                            // Reflected cells come first; the agent type cell and then the action
                            // cell follow in that order.
                            sb.Append($"{GetStringByColumnName(columns, threatLogDto, false)}");
                            if (typeIncluded)
                            {
                                sb.Append($"<td>{threatLogDto.AgentType.GetNameString()}</td>\n");
                            }
                            if (thirdPartyAction)
                            {
                                // Uses the requesting user's culture; if no user matched userId,
                                // "tr" is used as in the audit log report.
                                sb.Append($"<td>{TaskHelper.GetActionType(threatLogDto.Action, (user?.Culture ?? "tr").GetLanguageFromCulture())}</td>\n");
                            }

                            sb.Append($"</tr>");
                        }
                        break;
                    }
                // Devices newest-seen first, with the group name written as the row's last cell.
                case ReportType.Devices:
                    {
                        var result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).OrderByDescending(x => x.LastSeenTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        var groupExists = columns.Any(x => x == ReportColumnName.DeviceGroup);

                        // Unlike other branches, the column is removed once before the loop.
                        if (groupExists)
                        {
                            columns = columns.Where(x => x != ReportColumnName.DeviceGroup).ToList();
                        }

                        foreach (var device in result)
                        {
                            sb.Append("<tr>\n");
                            sb.Append($"{GetStringByColumnName(columns, device, false)}");

                            if (groupExists)
                            {
                                // A device without a group gets an empty cell, since Encode of a
                                // null value yields no text.
                                sb.Append($"<td>{Encode(device.Group?.Name)}</td>\n");
                            }
                            sb.Append($"</tr>");
                        }

                        break;
                    }
                // Devices are projected to AgentNeedUpdateDto with the shared mapper after LoopIt,
                // so the projection runs on the LoopIt result.
                case ReportType.AgentNotInstalled:
                    {
                        var result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).OrderByDescending(x => x.LastSeenTime).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);
                        // The projection is enumerated directly, so each row is read as
                        // AgentNeedUpdateDto by GetStringByColumnName.
                        var agents = result.ProjectTo<AgentNeedUpdateDto>(_mapper.ConfigurationProvider);
                        foreach (var agent in agents)
                        {
                            sb.Append($"{GetStringByColumnName(columns, agent)}");
                        }
                        break;
                    }
                // Infected devices with the platform cell written last and extended with the
                // architecture name.
                case ReportType.InfectedDevices:
                    {
                        var devices = GetReportQuery.Get<IQueryable<InfectedDevicesDto>>(reportCreation, dbContext);
                        devices = ExpressionHelper.LoopIt(devices, counter, isThereLoop, reportCreation.ReportExportType);
                        var platformIncluded = columns.Any(x => x == ReportColumnName.PlatformName);

                        foreach (InfectedDevicesDto infectedDevicesDto in devices)
                        {
                            if (platformIncluded)
                            {
                                columns = columns.Where(x => x != ReportColumnName.PlatformName).ToList();
                            }
                            sb.Append($"<tr>\n");
                            sb.Append($"{GetStringByColumnName(columns, infectedDevicesDto, false)}");
                            if (platformIncluded)
                            {
                                // Example: a platform name and its architecture are written in one
                                // cell separated by a space, with only the platform name encoded.
                                sb.Append($"<td>{Encode(infectedDevicesDto.PlatformName)} {infectedDevicesDto.Architecture.GetName()}</td>\n");
                            }


                            sb.Append($"</tr>");
                        }
                        break;
                    }
                // Writes one table per device, sorted by name, covering system, platform, CPU,
                // memory, network and disk details.
                case ReportType.HardwaresOnDevices:
                    {
                        IQueryable<Device> result = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).OrderBy(i => i.Name).AsQueryable();
                        result = ExpressionHelper.LoopIt(result, counter, isThereLoop, reportCreation.ReportExportType);

                        // Here the labels are English only for Language.English and Turkish for
                        // any other value, the reverse default of the Turkish checks in other
                        // branches.
                        var physicalTitle = reportCreation.Culture == Language.English ? "Total Physical" : "Toplam Fiziksel";
                        var availablePhysical = reportCreation.Culture == Language.English ? "Available Physical" : "Kalan Fiziksel";
                        var virtualTitle = reportCreation.Culture == Language.English ? "Total Virtual" : "Toplam Sanal";
                        var availableVirtual = reportCreation.Culture == Language.English ? "Available Virtual" : "Kalan Sanal";
                        var pageFileTitle = reportCreation.Culture == Language.English ? "Total Page File" : "Toplam Page File";
                        var availablePageFile = reportCreation.Culture == Language.English ? "Available Page File" : "Kalan Page File";
                        var platformName = reportCreation.Culture == Language.English ? "Platform Name" : "Platform Adı";
                        var platformVersion = reportCreation.Culture == Language.English ? "Platform Version" : "Platform Sürümü";
                        var arch = reportCreation.Culture == Language.English ? "Architecture" : "Mimari";
                        var networkAdapters = reportCreation.Culture == Language.English ? "Network Adapters" : "Ağ Bağdaştırıcıları";
                        var networkAdapterName = reportCreation.Culture == Language.English ? "Network Adapter Name" : "Ağ Bağdaştırıcı Adı";
                        var ipv4Address = reportCreation.Culture == Language.English ? "IPv4 Address" : "IPv4 Adresi";
                        var ipv4SubnetMask = reportCreation.Culture == Language.English ? "IPv4 Subnet Mask" : "IPv4 Subnet Maskesi";
                        var totalSize = reportCreation.Culture == Language.English ? "Total Size" : "Toplam Boyut";
                        var freeSpace = reportCreation.Culture == Language.English ? "Free Space" : "Boş Alan";
                        var diskName = reportCreation.Culture == Language.English ? "Disk Name" : "Disk Adı";
                        var memoryInfo = reportCreation.Culture == Language.English ? "Memory Information" : "Hafıza Bilgileri";
                        var deviceTitle = reportCreation.Culture == Language.English ? "Device" : "Cihaz";
                        var systemManufacturer = reportCreation.Culture == Language.English ? "System Manufacturer" : "Sistem Üreticisi";
                        var systemModel = reportCreation.Culture == Language.English ? "System Model" : "Sistem Modeli";
                        var cpuInfo = reportCreation.Culture == Language.English ? "CPU Information" : "CPU Bilgileri";
                        var manufacturer = reportCreation.Culture == Language.English ? "Manufacturer" : "Üreticisi";
                        var model = reportCreation.Culture == Language.English ? "Model" : "Modeli";
                        var numberOfCores = reportCreation.Culture == Language.English ? "Number of Cores" : "Çekirdek Sayısı";
                        foreach (var device in result)
                        {
                            var notInstalledProduct = string.Empty;
                            // Header row colour is normal by default and switched below for
                            // devices without agents.
                            var deviceColor = "E0E0E0";
                            // A device with no agents gets a different header colour and a message
                            // in the header row.
                            if (!device.Agents.Any())
                            {
                                deviceColor = "FF9999";
                                notInstalledProduct = reportCreation.Culture == Language.English
                                                            ? "Could not find a LansaRa product installed on the system"
                                                            : "Sistemde kurulu bir LansaRa ürünü bulunamadı";
                            }

                            var systemInformationPart = string.Empty;
                            // The device section appears only when manufacturer or model is
                            // non-empty.
                            if (!string.IsNullOrEmpty(device.Manufacturer) || !string.IsNullOrEmpty(device.Model))
                            {
                                systemInformationPart = $"<tr style=\"background-color: #efefef;\">\n<td><b>{deviceTitle}</b></td><td></td></tr>\n" +
                                                        $"<tr>\n<td>{systemManufacturer}</td><td>{Encode(device.Manufacturer)}</td>\n</tr>\n" +
                                                        $"<tr>\n<td>{systemModel}</td>\n<td>{Encode(device.Model)}</td>\n</tr>\n";
                            }

                            var cpuInformationPart = string.Empty;
                            // The CPU section appears when brand or vendor is non-empty or the
                            // processor count is not zero.
                            if (!string.IsNullOrEmpty(device.CpuBrand) || !string.IsNullOrEmpty(device.CpuVendor) || device.ProcessorCount != 0)
                            {
                                cpuInformationPart = $"<tr style=\"background-color: #efefef;\">\n<td><b>{cpuInfo}</b></td><td></td></tr>\n" +
                                                    $"<tr>\n<td>{manufacturer}</td><td>{Encode(device.CpuVendor)}</td>\n</tr>\n" +
                                                    $"<tr>\n<td>{model}</td>\n<td>{Encode(device.CpuBrand)}</td>\n</tr>\n" +
                                                    $"<tr>\n<td>{numberOfCores}</td>\n<td>{device.ProcessorCount}</td>\n</tr>\n";
                            }

                            // Nickname is appended in brackets when present. Example: name PC01
                            // and nickname Reception give "PC01 (Reception)".
                            var deviceName =
                            string.IsNullOrEmpty(device.Nickname) ? device.Name : $"{device.Name} ({device.Nickname})";
                            // Each device table ends with a page break so every device starts on a
                            // new page; byte counts go through ByteConverter.FormatBytes.
                            var resultSum = $"<table style=\"page-break-after: always;\"  class=\"table table-bordered\"> \n <tbody>\n" +
                                            $"<tr style=\"background-color: #{deviceColor};\">\n<th style=\"font-size: 18px\">{Encode(deviceName)}</th><td style=\"font-size: 13px\">{notInstalledProduct}</td>\n</tr>\n" +
                                            systemInformationPart +
                                             "<tr style=\"background-color: #efefef;\">\n<td><b>Platform</b></td><td></td></tr>\n" +
                                            $"<tr>\n<td>{platformName}</td><td>{Encode(device.PlatformName)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{platformVersion}</td>\n<td>{Encode(device.PlatformVersion)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{arch}</td>\n<td>{device.Architecture.GetArchitectureFlag()}</td>\n</tr>\n" +
                                            cpuInformationPart +
                                             $"<tr style=\"background-color: #efefef;\">\n<td><b>{memoryInfo}</b></td><td></td></tr>\n" +
                                            $"<tr>\n<td>{physicalTitle}</td><td>{ByteConverter.FormatBytes(device.TotalPhysical)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{availablePhysical}</td>\n<td>{ByteConverter.FormatBytes(device.AvailablePhysical)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{virtualTitle}</td>\n<td>{ByteConverter.FormatBytes(device.TotalVirtual)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{availableVirtual}</td>\n<td>{ByteConverter.FormatBytes(device.AvailableVirtual)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{pageFileTitle}</td>\n<td>{ByteConverter.FormatBytes(device.TotalPageFile)}</td>\n</tr>\n" +
                                            $"<tr>\n<td>{availablePageFile}</td>\n<td>{ByteConverter.FormatBytes(device.AvailablePageFile)}</td>\n</tr>\n";

                            // Adapter rows appear only when the device has adapters; each adapter
                            // gets a name row and three indented rows.
                            if (device.NetworkAdapters.Any())
                            {
                                resultSum += $"<tr style=\"background-color: #efefef;\">\n<td><b>{networkAdapters}</b></td><td></td></tr>\n";
                                foreach (var networkAdapter in device.NetworkAdapters)
                                {
                                    resultSum += $"<tr>\n<td>{networkAdapterName}</td><td>{Encode(networkAdapter.Name)}</td>\n</tr>\n" +
                                                 $"<tr>\n<td style=\"padding-left: 2em\">{ipv4Address}</td>\n<td>{Encode(networkAdapter.IPv4Address)}</td>\n</tr>\n" +
                                                 $"<tr>\n<td style=\"padding-left: 2em\">{ipv4SubnetMask}</td>\n<td>{Encode(networkAdapter.IPv4SubnetMask)}</td>\n</tr>\n" +
                                                 $"<tr>\n<td style=\"padding-left: 2em\">MAC</td>\n<td>{Encode(networkAdapter.Mac)}</td>\n</tr>\n";
                                }
                            }

                            // Disk rows appear only when the device has disks, one name row and
                            // two indented size rows each.
                            if (device.StorageDisks.Any())
                            {
                                resultSum += "<tr style=\"background-color: #efefef;\">\n<td><b>Disk</b></td><td></td></tr>\n";
                                foreach (var storageDisk in device.StorageDisks)
                                {
                                    resultSum += $"<tr>\n<td>{diskName}</td><td>{Encode(storageDisk.Name)}</td>\n</tr>\n" +
                                                     $"<tr>\n<td style=\"padding-left: 2em\">{totalSize}</td>\n<td>{ByteConverter.FormatBytes(storageDisk.TotalSize)}</td>\n</tr>\n" +
                                                     $"<tr>\n<td style=\"padding-left: 2em\">{freeSpace}</td>\n<td>{ByteConverter.FormatBytes(storageDisk.FreeSize)}</td>\n</tr>\n";
                                }
                            }

                            // Body and table are closed before the device's markup is appended in
                            // one piece.
                            resultSum += "\n</tbody>\n</table>";
                            sb.Append(resultSum);
                        }

                        break;
                    }
                // Audit log rows use a fixed set of eight cells instead of the selected columns.
                case ReportType.AuditLogs:
                    {
                        string culture = null;
                        IQueryable<AuditLog> query = GetReportQuery.Get<IQueryable<AuditLog>>(reportCreation, dbContext, userId).AsNoTracking();
                        // Culture comes from the requesting user; a missing user or empty Culture
                        // falls back to "tr".
                        culture = dbContext.Users.FirstOrDefault(x => x.Id == userId)?.Culture;
                        if (string.IsNullOrEmpty(culture))
                            culture = "tr";
                        // Language is derived once and used only for the role name; the other
                        // enums are localised by the culture string.
                        var language = culture.GetLanguageFromCulture();
                        query = ExpressionHelper.LoopIt(query, counter, isThereLoop, reportCreation.ReportExportType);
                        IEnumerable<AuditLogDto> result;
                        
                        // The culture is passed to the mapping through the "lang" option item so
                        // mapping profiles can read it.
                        result = _mapper.Map<IEnumerable<AuditLogDto>>(query, opt =>
                        {
                            opt.Items["lang"] = culture;
                        }) ;

                        // Cell order is fixed: time, domain, severity, action, details, user name,
                        // role, IP address; only the free-text values are HTML-encoded.
                        foreach (AuditLogDto auditLog in result)
                        {
                            sb.Append("<tr>\n");
                            sb.Append($"<td>{auditLog.CreationTime}</td>\n");
                            sb.Append($"<td>{auditLog.AuditLogDomain.GetName(culture)}</td>\n");
                            sb.Append($"<td>{auditLog.AuditLogSeverity.GetName(culture)}</td>\n");
                            sb.Append($"<td>{auditLog.AuditLogActionType.GetName(culture)}</td>\n");
                            sb.Append($"<td>{Encode(auditLog.Details)}</td>\n");
                            sb.Append($"<td>{Encode(auditLog.UserName)}</td>\n");
                            sb.Append($"<td>{auditLog.Role.GetLocalizedName(language)}</td>\n");
                            sb.Append($"<td>{Encode(auditLog.HostAddressIpAddress)}</td>\n");
                            sb.Append("</tr>");
                        }

                        break;
                    }
                // Three internet activity types share one path: query, LoopIt, then reflected
                // cells only.
                case ReportType.InternetActivities:
                case ReportType.InternetActivitiesLast30Days:
                case ReportType.TopInternetActivities:
                    {
                        IQueryable<InternetActivityLog> queryable = GetReportQuery.Get<IQueryable<InternetActivityLog>>(reportCreation, dbContext);
                        queryable = ExpressionHelper.LoopIt(queryable, counter, isThereLoop, reportCreation.ReportExportType);
                        foreach (InternetActivityLog internetActivityLog in queryable)
                        {
                            sb.Append($"<tr>\n");
                            // Row tags are written here, so GetStringByColumnName is called
                            // without its own tr.
                            sb.Append($"{GetStringByColumnName(columns, internetActivityLog, false)}");
                            sb.Append($"</tr>");
                        }

                        break;
                    }
                // Writes a complete table with its own localised header, or nothing when there are
                // no deactivated users.
                case ReportType.DeactivatedUsers:
                    {
                        IQueryable<DeactivatedUsersDto> query = GetReportQuery.Get<IQueryable<DeactivatedUsersDto>>(reportCreation, dbContext);
                        query = ExpressionHelper.LoopIt(query, counter, isThereLoop, reportCreation.ReportExportType);
                        // The header is emitted only when there is at least one row, so an empty
                        // result adds no empty table.
                        if (query != null && query.Any())
                        {
                            var deactivationTime = reportCreation.Culture == Language.Turkish ? "Pasif Edilme Tarihi (UTC)" : "Deactivation Time (UTC)";
                            var usernameValue = reportCreation.Culture == Language.Turkish ? "Kullanıcı Adı" : "Username";
                            var lastLoginTime = reportCreation.Culture == Language.Turkish ? "Son Giriş Tarihi (UTC)" : "Last Login Time (UTC)";
                            var modificationTime = reportCreation.Culture == Language.Turkish ? "Son Değişiklik Tarihi (UTC)" : "Modification Time (UTC)";
                            // Header labels follow reportCreation.Culture, Turkish only for
                            // Language.Turkish.
                            var title = "<table style=\"page-break-after: always;\" class=\"table table-bordered\">\n<thead style=\"background-color: #efefef\">\n<tr>\n<th>" +
                                                 $"{deactivationTime}</th>\n<th>{usernameValue}</th>\n<th>{lastLoginTime}</th>\n<th>{modificationTime}</th>\n</tr>\n</thead>\n";

                            sb.Append(title);
                            foreach (var value in query)
                            {
                                // Deactivation time uses a fixed month/day/year 12-hour format
                                // with AM/PM, so 14:05 prints as 02:05 PM; the other two times use
                                // default DateTime formatting.
                                var body = $"<tr>\n" +
                                                 $"<td>{value.DeactivatedTime:MM/dd/yyyy hh:mm tt}</td>\n" +
                                                 $"<td>{Encode(value.Username)}</td>\n" +
                                                 $"<td>{value.LastLoginTime}</td>\n" +
                                                 $"<td>{value.ModificationTime}</td>\n" +
                                                 $"</tr>\n";

                                sb.Append(body);
                            }

                            sb.Append("</table>");
                        }

                        break;
                    }
            }

            return sb;
        }

        /// <summary>
        /// Builds the cells for one object by reading, for each selected column, the property whose
        /// name is the enum name with its first letter upper-cased. With isTrNeeded true the cells
        /// are wrapped in a tr; branches that add their own cells pass false and write the tags
        /// themselves.
        /// </summary>
        internal static string GetStringByColumnName<T>(List<ReportColumnName> selectedColumns, T value,
            bool isTrNeeded = true)
        {
            // The opening tag is added only when the caller does not write its own row tags.
            var result = isTrNeeded ? "<tr>" : string.Empty;
            // Only these three columns are formatted as dates; any other DateTime value goes
            // through Encode as plain text.
            var dateColumns = selectedColumns.Where(x =>
                                                  x == ReportColumnName.CreationTime ||
                                                  x == ReportColumnName.ModificationTime ||
                                                  x == ReportColumnName.LastSeenTime).ToList();
            foreach (var reportColumnName in selectedColumns)
            {
                var columnName = reportColumnName.ToString();
                try
                {
                    // A column with no matching property gives null here, and the call below then
                    // throws, which the catch turns into a skipped cell.
                    var info = typeof(T).GetProperty(columnName.FirstCharToUpper());
                    // Value is read with reflection on the static type T, so anonymous types and
                    // DTOs work the same way.
                    var infoValue = info.GetValue(value, null);
                    // Date columns print short date and short time joined by a hyphen in the
                    // current culture; Convert.ToDateTime turns a null value into
                    // DateTime.MinValue.
                    if (dateColumns.Contains(reportColumnName))
                    {
                        result +=
                        $"\n<td>{Convert.ToDateTime(infoValue).ToShortDateString()}-{Convert.ToDateTime(infoValue).ToShortTimeString()}</td>";
                    }
                    else
                    {
                        // Non-date values are converted with ToString and HTML-encoded.
                        result += $"\n<td>{Encode(infoValue)}</td>";
                    }
                }
                catch (Exception ex)
                {
                    // A failed column is passed to the exception handler and no cell is written,
                    // so that row has one cell fewer than the selected columns.
                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex);
                }
            }

            // Closing tag mirrors the opening one, so rows built with isTrNeeded false stay open
            // for the caller.
            result += isTrNeeded ? "</tr>" : string.Empty;
            return result;
        }

        /// <summary>
        /// Null values give null from HtmlEncode, which string interpolation prints as empty text;
        /// other values are encoded from their ToString output.
        /// </summary>
        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(value?.ToString());
        }
    }
}
