/*
 * Turns a report request into an HTML fragment: a chart script followed by a two-column table of
 * label and count. GetValues picks a query per report type through GetReportQuery.Get, then
 * reduces the rows to index-aligned labels and numbers. Most types keep the ten largest entries
 * plus an "Other" remainder. It then writes the labels, numbers and colours as comma-terminated
 * script array text, builds HTML rows, and chooses localized table headers by report type.
 * CreateGraph wraps that text in a script for the requested chart kind. Init must supply the
 * static mapper before any report type that uses ProjectTo runs.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using DataContracts = Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Valvarel.RemoteAdministrator.Report;

/// <summary>
/// Stateless apart from the static mapper, so every call to GetValues depends only on its
/// arguments, the database and whatever Init last stored.
/// </summary>
public class GraphicalExporter
{
    /// <summary>
    /// Shared by all calls and holds the null-forgiving default until Init runs. The ProjectTo
    /// cases in GetValues read its ConfigurationProvider, so they fail with a null reference if
    /// Init was never called.
    /// </summary>
    private static AutoMapper.IMapper _mapper = null!;

    /// <summary>
    /// Must run before GetValues handles the MostBlockedThreats24New or MostBlockedThreatsNew
    /// families. A later call replaces the mapper for every caller, because the field is static.
    /// </summary>
    public static void Init(AutoMapper.IMapper mapper)
    {
        _mapper = mapper;
    }

    /// <summary>
    /// Builds the chart script plus a two-column HTML table for one report. Each report type fills
    /// chartLabels and either values (ints) or doubleValues (doubles), kept index-aligned, so
    /// chartLabels[i] pairs with values[i] in both the chart and the table. Report types not listed
    /// leave both lists empty and produce an empty chart and table body.
    /// </summary>
    internal static StringBuilder GetValues(ReportCreation reportCreation, ValvarelDbContext dbContext, Guid? userId = null)
    {
        // Receives only the final graph string at the end, so an Undefined chart type returns an
        // empty builder.
        var page = new StringBuilder();

        #region Values

        // Both cut-offs are computed once for the whole call, but only the
        // ComputersNotConnectedMoreThan10Days case reads them.
        var thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
        var tenDaysAgo = GeneralVariables.GetTenDaysAgo();

        // These three strings collect script array text. Each element is written with a trailing
        // comma and later placed inside square brackets by CreateGraph.
        var labels = string.Empty;
        var datas = string.Empty;
        var colors = string.Empty;
        var graph = string.Empty;
        // The empty defaults matter: any case that breaks early leaves all three lists empty, and
        // the later loops then emit no labels, no data and no rows.
        var chartLabels = new List<string>();
        var values = new List<int>();
        var doubleValues = new List<double>();
        switch (reportCreation.ReportType)
        {
            case DataContracts.ReportType.ApplicationBlocks:
            case DataContracts.ReportType.DeviceProcessBlocks:
            case DataContracts.ReportType.LocationBlocks:

                var query = GetReportQuery.Get<string>(reportCreation, dbContext);
                // The query comes back as SQL text, so Any() here is true when the string has at
                // least one character. An empty string skips the case and leaves the chart empty.
                if (query.Any())
                {
                    var threats = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(query);
                    // The total is taken over every row before trimming, so the remainder can be
                    // computed after the top ten are cut off.
                    var blockedCount = threats.Sum(x => x.ReportCount);
                    var tempList = threats.OrderByDescending(x => x.ReportCount).Take(10).ToArray();
                    // The list initializer appends the localized "Other" label after the ten
                    // names, so labels and values both end with the remainder entry. Example: 14
                    // threats totalling 200 reports, with the top ten at 170, give 11 labels and
                    // values ending in 30. With ten or fewer threats, "Other" is still added with
                    // value 0.
                    chartLabels = new List<string>(tempList.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                    var blockedCountTemp = tempList.Sum(x => x.ReportCount);
                    values = new List<int>(tempList.Select(x => x.ReportCount));
                    var total = blockedCount - blockedCountTemp;
                    values.Add(total);
                }

                break;

            // Unlike the block cases, every returned row is charted, with no top-ten cut and no
            // "Other" entry. The label count therefore equals the row count.
            case DataContracts.ReportType.MostAppliedThreats:
            case DataContracts.ReportType.MostAppliedThreats24:

                var mostAppliedThreats1_query = GetReportQuery.Get<string>(reportCreation, dbContext);
                if (mostAppliedThreats1_query.Any())
                {
                    var threats = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostAppliedThreats1_query);
                    chartLabels = new List<string>(threats.Select(x => x.Name));
                    values = new List<int>(threats.Select(x => x.ReportCount));
                }

                break;

            // Same reduction as the ApplicationBlocks group: the top ten by ReportCount plus an
            // "Other" remainder over the full sum.
            case DataContracts.ReportType.MostBlockedThreats:

                var mostBlockedThreats24_query = GetReportQuery.Get<string>(reportCreation, dbContext);
                if (mostBlockedThreats24_query.Any())
                {
                    var threats = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostBlockedThreats24_query);
                    var blockedCount = threats.Sum(x => x.ReportCount);
                    var tempList = threats.OrderByDescending(x => x.ReportCount).Take(10).ToArray();
                    chartLabels = new List<string>(tempList.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                    var blockedCountTemp = tempList.Sum(x => x.ReportCount);
                    values = new List<int>(tempList.Select(x => x.ReportCount));
                    var total = blockedCount - blockedCountTemp;
                    values.Add(total);
                }

                break;
            // Same top-ten-plus-"Other" reduction as MostBlockedThreats, run on the query built
            // for this report type.
            case DataContracts.ReportType.MostBlockedThreats24:

                var mostBlockedThreats_query = GetReportQuery.Get<string>(reportCreation, dbContext);
                if (mostBlockedThreats_query.Any())
                {
                    var threats = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostBlockedThreats_query);
                    var blockedCount = threats.Sum(x => x.ReportCount);
                    var tempList = threats.OrderByDescending(x => x.ReportCount).Take(10).ToArray();
                    chartLabels = new List<string>(tempList.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                    var blockedCountTemp = tempList.Sum(x => x.ReportCount);
                    values = new List<int>(tempList.Select(x => x.ReportCount));
                    var total = blockedCount - blockedCountTemp;
                    values.Add(total);
                }

                break;

            // Merges two queries: the normal one and the one GetReportQuery builds for
            // MostUsedApplicationsNoResult. Both are run with the filter value, or an empty string
            // when there is no filter.
            case DataContracts.ReportType.MostUsedApplications:

                var mostUsedApplications1Query = GetReportQuery.Get<string>(reportCreation, dbContext);
                IEnumerable<DataContracts.ThreatDto>? mostUsedApplications1 = null;
                if (mostUsedApplications1Query.Any())
                    mostUsedApplications1 = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostUsedApplications1Query, reportCreation.ReportByFilter?.FilterValue ?? string.Empty);

                // The second query is obtained by switching the request's ReportType for the Get
                // call. It must be set back at the restore step, because the header switch below
                // and the caller both read ReportType.
                reportCreation.ReportType = DataContracts.ReportType.MostUsedApplicationsNoResult;
                var mostUsedApplicationsNoResultQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                // There are three outcomes. If both sets exist, Union combines them and drops
                // duplicates by ThreatDto's equality. If only the NoResult query exists, its rows
                // replace the null or empty first set. Otherwise the first set stays as it was.
                if (mostUsedApplicationsNoResultQuery.Any() && mostUsedApplications1 is not null && mostUsedApplications1.Any())
                    mostUsedApplications1 = mostUsedApplications1.Union(dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostUsedApplicationsNoResultQuery, reportCreation.ReportByFilter?.FilterValue ?? string.Empty));
                else if (mostUsedApplicationsNoResultQuery.Any())
                {
                    mostUsedApplications1 = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostUsedApplicationsNoResultQuery, reportCreation.ReportByFilter?.FilterValue ?? string.Empty);
                }

                // Restores the type so the header switch picks the "Threat" / "Report Count"
                // headings for this report.
                reportCreation.ReportType = DataContracts.ReportType.MostUsedApplications;

                // When neither query produced rows, the lists stay empty and the output has
                // headers but no chart data or rows.
                if (mostUsedApplications1 is null || !mostUsedApplications1.Any()) break;

                mostUsedApplications1 = mostUsedApplications1.OrderByDescending(x => x.ReportCount);

                // Sums the merged set, so rows from both queries count toward the "Other"
                // remainder.
                var mostUsedApplication1Count = mostUsedApplications1.Sum(x => x.ReportCount);
                var mostUsedApplications1_tempList = mostUsedApplications1.OrderByDescending(x => x.ReportCount).Take(10).ToArray();
                chartLabels = new List<string>(mostUsedApplications1_tempList.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                var mostUsedApplications1_tempCount = mostUsedApplications1_tempList.Sum(x => x.ReportCount);
                values = new List<int>(mostUsedApplications1_tempList.Select(x => x.ReportCount));
                var mostUsedApplications1_total = mostUsedApplication1Count - mostUsedApplications1_tempCount;
                values.Add(mostUsedApplications1_total);

                break;
            // Same two-query merge as MostUsedApplications, using MostUsedProcessNoResult as the
            // temporary type. These queries are run without the filter value.
            case DataContracts.ReportType.MostUsedProcess:

                var mostUsedProcessesQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                IEnumerable<DataContracts.ThreatDto>? mostUsedProcesses = null;
                if (mostUsedProcessesQuery.Any())
                    mostUsedProcesses = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostUsedProcessesQuery);

                reportCreation.ReportType = DataContracts.ReportType.MostUsedProcessNoResult;
                var mostUsedProcessesNoResultQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                if (mostUsedProcessesNoResultQuery.Any() && mostUsedProcesses is not null && mostUsedProcesses.Any())
                    mostUsedProcesses = mostUsedProcesses.Union(dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostUsedProcessesNoResultQuery));
                else if (mostUsedProcessesNoResultQuery.Any())
                    mostUsedProcesses = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(mostUsedProcessesNoResultQuery);
                // Put back before any early break, so the header switch below sees MostUsedProcess
                // whether or not rows were found.
                reportCreation.ReportType = DataContracts.ReportType.MostUsedProcess;

                if (mostUsedProcesses is null || !mostUsedProcesses.Any()) break;

                // The LastSeenTime ordering acts as a tie-breaker. The ReportCount sort below is a
                // stable in-memory sort, so among equal counts the most recently seen entry comes
                // first. Example: if the 10th and 11th entries both have count 5, the one seen
                // later is kept in the top ten.
                mostUsedProcesses = mostUsedProcesses.OrderByDescending(x => x.LastSeenTime);
                var mostUsedProcesses_count = mostUsedProcesses.Sum(x => x.ReportCount);

                var mostUsedProcesses_tempList = mostUsedProcesses.OrderByDescending(x => x.ReportCount).Take(10).ToArray();
                chartLabels = new List<string>(mostUsedProcesses_tempList.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                var mostUsedProcesses_blockedCountTemp = mostUsedProcesses_tempList.Sum(x => x.ReportCount);
                values = new List<int>(mostUsedProcesses_tempList.Select(x => x.ReportCount));
                var mostUsedProcesses_total = mostUsedProcesses_count - mostUsedProcesses_blockedCountTemp;
                values.Add(mostUsedProcesses_total);
                break;

            // Charts agent counts per agent Type, using every type and no top-ten cut.
            case DataContracts.ReportType.AgentApplications:

                var mostUsedAgentProcessesQuery = GetReportQuery.Get<IQueryable<Agent>>(reportCreation, dbContext);
                if (!mostUsedAgentProcessesQuery.Any()) break;
                // Grouping and counting happen in the query, producing one key/count pair per
                // distinct Type.
                var agents = mostUsedAgentProcessesQuery.Select(x => x.Type)
                    .GroupBy(x => x).Select(x => new { x.Key, Count = x.Count() }).AsNoTracking().ToArray();

                // A separate query counts all agents, giving the total that the "Other" remainder
                // is measured against.
                var agentCount = mostUsedAgentProcessesQuery.Count();
                var agentTotalCount = agents.Sum(x => x.Count);

                foreach (var agent in agents.Select(x => x.Key)) chartLabels.Add(agent.GetNameString());
                chartLabels.Add(reportCreation.Culture == Language.English ? "Other" : "Diğer");
                values = new List<int>(agents.Select(x => x.Count));
                // The groups partition the same agent set, so this difference is zero whenever the
                // data does not change between the two queries. Example: 8 agents split into
                // groups of 5 and 3 give 8 - 8 = 0.
                var agentTotal = agentCount - agentTotalCount;
                values.Add(agentTotal);

                break;
            case DataContracts.ReportType.ScanResult24:
            case DataContracts.ReportType.ScanResult:

                // Only the scan cases pass userId on to the query builder.
                var scanResult24Query = GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, userId);
                if (!scanResult24Query.Any()) break;

                var scanResults = scanResult24Query.Select(x => x.Status)
                    .GroupBy(x => x).Select(x => new { x.Key, Count = x.Count() }).AsNoTracking()
                    .ToArray();

                // There is no "Other" label here. Labels follow the order in which the grouped
                // statuses come back, each localized with the request's culture.
                foreach (var result in scanResults.Select(x => x.Key)) chartLabels.Add(result.GetName(reportCreation.Culture));
                // The trailing 0 has no matching label; it only widens the data array. The table
                // loop walks chartLabels, so this extra value is never shown as a row.
                values = new List<int>(scanResults.Select(x => x.Count)) { 0 };
                break;

            // Same status grouping and trailing zero as the ScanResult cases, on the query built
            // for the no-result variants.
            case DataContracts.ReportType.ScanNoResult24:
            case DataContracts.ReportType.ScanNoResult:

                var scanNoResult24Query = GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, userId);
                if (!scanNoResult24Query.Any()) break;

                var scanNoResults = scanNoResult24Query.Select(x => x.Status)
                    .GroupBy(x => x)
                    .Select(x => new { x.Key, Count = x.Count() }).AsNoTracking().ToArray();

                foreach (var result in scanNoResults.Select(x => x.Key)) chartLabels.Add(result.GetName(reportCreation.Culture));
                values = new List<int>(scanNoResults.Select(x => x.Count)) { 0 };
                break;

            case DataContracts.ReportType.ComputersNotConnectedMoreThan10Days:

                // Keeps only devices with at least one agent. Devices without agents are not
                // counted in either bucket.
                var connectionLastCheckResult = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext)
                    .Include(x => x.Agents)
                    .Where(x => x.Agents.Any());
                if (!connectionLastCheckResult.Any()) break;

                var lastConnectionDataForComputersList = new List<DataContracts.ComputersNotConnectedMoreThan10DaysDto>();


                // The first bucket is the window [thirtyDaysAgo, tenDaysAgo). Example: a device
                // last seen 15 days ago lands here, one seen 40 days ago goes to the next bucket,
                // and one seen 3 days ago is in neither.
                var seen10To30DaysAgoCount = connectionLastCheckResult.Count(x => x.LastSeenTime >= thirtyDaysAgo && x.LastSeenTime < tenDaysAgo);

                lastConnectionDataForComputersList.Add(new DataContracts.ComputersNotConnectedMoreThan10DaysDto()
                {
                    Type = DataContracts.ComputersNotConnectedMoreThan10DaysType.MoreThanTenDays,
                    Count = seen10To30DaysAgoCount,
                });
                var notSeenFor30DaysCount = connectionLastCheckResult.Count(x => x.LastSeenTime < thirtyDaysAgo);

                lastConnectionDataForComputersList.Add(new DataContracts.ComputersNotConnectedMoreThan10DaysDto()
                {
                    Type = DataContracts.ComputersNotConnectedMoreThan10DaysType.MoreThanThirtyDays,
                    Count = notSeenFor30DaysCount,
                });
                // The larger bucket is listed first. Each pass adds one label and one value
                // together, which keeps them aligned. Only the two types created above reach the
                // inner switch, so no value is added without a label.
                var orderedList = lastConnectionDataForComputersList.OrderByDescending(x => x.Count);
                foreach (var item in orderedList)
                {
                    switch (item.Type)
                    {
                        case DataContracts.ComputersNotConnectedMoreThan10DaysType.MoreThanTenDays:
                            chartLabels.Add(reportCreation.Culture == Language.English ? "More Than 10 Days" : "10 Günden Fazla");
                            break;
                        case DataContracts.ComputersNotConnectedMoreThan10DaysType.MoreThanThirtyDays:
                            chartLabels.Add(reportCreation.Culture == Language.English ? "More Than 30 Days" : "30 Günden Fazla");
                            break;
                    }

                    values.Add((int)item.Count);
                }

                // A trailing zero with no label, as in the scan cases. The table loop stops at
                // chartLabels.Count, so it never shows this value.
                values.Add(0);

                break;

            // Splits devices with agents into three disjoint recency buckets, then charts them
            // largest first.
            case DataContracts.ReportType.LastConnection:

                var computerLastConnectionResult = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).Where(x => x.Agents.Any()).AsNoTracking();
                if (!computerLastConnectionResult.Any()) break;

                var oneDayTime = GeneralVariables.GetOneDayAgo();
                var fourteenDaysTime = GeneralVariables.GetFourTeenDaysAgo();

                var lastConnectionDataForComputers = new List<DataContracts.DeviceLastConnectionDto>();


                // The bucket edges are: at or after oneDayTime; from fourteenDaysTime up to but
                // not including oneDayTime; and before fourteenDaysTime. A device seen exactly at
                // a cut-off goes into the newer bucket.
                var lastConnectionDataForComputer = computerLastConnectionResult.Count(x => x.LastSeenTime >= oneDayTime);
                lastConnectionDataForComputers.Add(new DataContracts.DeviceLastConnectionDto()
                {
                    Type = DataContracts.DeviceLastConnectionType.OneDay,
                    Count = lastConnectionDataForComputer,
                });
                lastConnectionDataForComputer = computerLastConnectionResult.Count(x => x.LastSeenTime >= fourteenDaysTime && x.LastSeenTime < oneDayTime);
                lastConnectionDataForComputers.Add(new DataContracts.DeviceLastConnectionDto()
                {
                    Type = DataContracts.DeviceLastConnectionType.FourteenDays,
                    Count = lastConnectionDataForComputer,
                });

                lastConnectionDataForComputer = computerLastConnectionResult.Count(x => x.LastSeenTime < fourteenDaysTime);
                lastConnectionDataForComputers.Add(new DataContracts.DeviceLastConnectionDto()
                {
                    Type = DataContracts.DeviceLastConnectionType.MoreThanFourteenDays,
                    Count = lastConnectionDataForComputer,
                });
                var orderedList2 = lastConnectionDataForComputers.OrderByDescending(x => x.Count);
                foreach (var item in orderedList2)
                {
                    chartLabels.Add(item.Type.GetName(reportCreation.Culture));
                    // Count is narrowed to int to fit the values list. Labels come from the type's
                    // localized name.
                    values.Add((int)item.Count);
                }

                // Padding zero with no label; only the chart data array sees it.
                values.Add(0);


                break;

            case DataContracts.ReportType.OperatingSystems:

                var devicesOsQuery = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext);
                if (!devicesOsQuery.Any()) break;

                // Counts devices per PlatformName in the query. Devices sharing a null platform
                // name form one group, whose label is written as an empty string in the chart.
                var devicesOsInformation = devicesOsQuery.Select(x => x.PlatformName).GroupBy(x => x).Select(x => new { Name = x.Key, Count = x.Count() }).AsNoTracking();

                var arrayEnumerable = devicesOsInformation.OrderByDescending(x => x.Count).ToArray();

                // The group result is ordered by count, so the ten kept are the largest ones.
                var listDevicesOsInformation = arrayEnumerable.Take(10).ToArray();
                // The total is a separate count of every device, so "Other" is total minus the
                // top-ten sum. Example: 120 devices with the ten largest platforms covering 110
                // give an "Other" value of 10.
                var results = devicesOsQuery.Count();
                var data_osTopTen = listDevicesOsInformation.Sum(x => x.Count);
                chartLabels = new List<string>(listDevicesOsInformation.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };


                values = new List<int>(listDevicesOsInformation.Select(x => x.Count));
                var otherPlatformsCount = results - data_osTopTen;

                values.Add(otherPlatformsCount);
                break;

            // There is no sort in this step. Take(10) keeps the first ten rows in the order the
            // query returns them, while the total sums every row.
            case DataContracts.ReportType.DpiAppBlockApp24:
            case DataContracts.ReportType.DpiAppBlockThreat24:
            case DataContracts.ReportType.NetworkSystemThreatLog:
            case DataContracts.ReportType.DpiAppBlockApp:
            case DataContracts.ReportType.DpiAppBlockThreat:

                var applicationsBlockAppQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                if (!applicationsBlockAppQuery.Any()) break;

                var applicationsBlockApp = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(applicationsBlockAppQuery).ToArray();
                var allDataCount = applicationsBlockApp.Sum(x => x.ReportCount);
                var topTen = applicationsBlockApp.Take(10).ToArray();
                var topTenCount = topTen.Sum(x => x.ReportCount);

                chartLabels = new List<string>(topTen.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                values = new List<int>(topTen.Select(x => x.ReportCount));
                var otherBlockedApplicationsCount = allDataCount - topTenCount;
                values.Add(otherBlockedApplicationsCount);
                break;

            case DataContracts.ReportType.NetworkSystemApplications:
            case DataContracts.ReportType.NetworkSystemApplications24:
            case DataContracts.ReportType.ActiveInstalledSoftwareList:
            case DataContracts.ReportType.DeviceInstalledApplication:

                // The installed-software list needs a named application. Without one, this type
                // produces an empty chart and table.
                if (reportCreation.InstalledApplicationName is null && reportCreation.ReportType == DataContracts.ReportType.ActiveInstalledSoftwareList) break;
                var applicationsNetworkSystemQuery = GetReportQuery.Get<IQueryable<DataContracts.InstalledApplicationExportDto>>(reportCreation, dbContext).AsNoTracking();
                if (!applicationsNetworkSystemQuery.Any()) break;
                // Counts rows per application Name in the query. The top ten by count and their
                // sum are derived from this grouping.
                var installedAppsGroupData = applicationsNetworkSystemQuery.Select(x => x.Name).GroupBy(x => x).Select(x => new { Name = x.Key, Count = x.Count() }).AsNoTracking();

                var applicationsNetworkSystemData = applicationsNetworkSystemQuery.Count();
                // This remains a query, not an array. The Sum, the label loop and the value list
                // each evaluate it separately, and labels and values are paired by position across
                // those runs.
                var applicationsNetworkSystem = installedAppsGroupData.OrderByDescending(x => x.Count).Take(10);
                var applicationsNetworkSystemCount = applicationsNetworkSystem.Sum(x => x.Count);
                var topApplicationNames = applicationsNetworkSystem.Select(x => x.Name);

                foreach (var name in topApplicationNames) chartLabels.Add(name);
                chartLabels.Add(reportCreation.Culture == Language.English ? "Other" : "Diğer");
                values = new List<int>(applicationsNetworkSystem.Select(x => x.Count));
                var otherApplicationsCount = applicationsNetworkSystemData - applicationsNetworkSystemCount;
                values.Add(otherApplicationsCount);
                break;

            // Counts log entries per ThreatName, keeping the ten largest plus an "Other"
            // remainder.
            case DataContracts.ReportType.BlockLogList:

                var logsQuery = GetReportQuery.Get<IQueryable<DataContracts.ThreatLogDto>>(reportCreation, dbContext).AsNoTracking();
                if (!logsQuery.Any()) break;
                var threatLogsGroupData = logsQuery.Select(x => x.ThreatName).GroupBy(x => x).Select(x => new { Name = x.Key, Count = x.Count() }).AsNoTracking();

                var criticalBlocks = threatLogsGroupData.OrderByDescending(x => x.Count).Take(10).ToArray();
                // Summing the group counts gives the total number of log rows, which is the base
                // for the remainder.
                var allData_blockLogList = threatLogsGroupData.Sum(x => x.Count);
                var topTenBlockCount = criticalBlocks.Sum(x => x.Count);
                chartLabels = new List<string>(criticalBlocks.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                // The remainder goes in through the list initializer, so it sits at index 10 next
                // to the "Other" label. With fewer than ten names it lands right after the last
                // name.
                values = new List<int>(criticalBlocks.Select(x => x.Count)) { allData_blockLogList - topTenBlockCount };

                break;

            // Same platform grouping as OperatingSystems, but the query is built for
            // OsDistribution and read without tracking.
            case DataContracts.ReportType.OsDistribution:

                var deviceListQuery = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).AsNoTracking();
                if (!deviceListQuery.Any()) break;
                var deviceListGroupData = deviceListQuery.Select(x => x.PlatformName).GroupBy(x => x).Select(x => new { Name = x.Key, Count = x.Count() }).AsNoTracking();

                // Sorting and the top-ten cut run in the database. The full device count comes
                // from the separate Count call below.
                var deviceListDatas = deviceListGroupData.OrderByDescending(x => x.Count).Take(10).ToArray();
                var deviceListAllData = deviceListQuery.Count();
                var deviceListTopTen = deviceListDatas.Sum(x => x.Count);

                chartLabels = new List<string>(deviceListDatas.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                values = new List<int>(deviceListDatas.Select(x => x.Count));
                var deviceListTotal = deviceListAllData - deviceListTopTen;
                values.Add(deviceListTotal);

                break;

            // As in the DPI cases, the top ten are simply the first ten rows returned, with no
            // sort in this method. The remainder is the sum of all rows minus those ten.
            case DataContracts.ReportType.NetworkSystemSearchThreatList:
            case DataContracts.ReportType.SearchThreatList:
            case DataContracts.ReportType.NetworkSystemSearchThreatList24:
            case DataContracts.ReportType.SearchThreatList24:
            case DataContracts.ReportType.InfectedThreatList:
                var threatListQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                if (!threatListQuery.Any()) break;
                var threatListDatas = dbContext.Database.GetModelFromQuery<DataContracts.ThreatDto>(threatListQuery).ToArray();

                var threatListTopTen = threatListDatas.Take(10).ToArray();
                var threatListAllData = threatListDatas.Sum(x => x.ReportCount);
                var threatListTopTenCount = threatListTopTen.Sum(x => x.ReportCount);
                chartLabels = new List<string>(threatListTopTen.Select(x => x.Name)) { reportCreation.Culture == Language.English ? "Other" : "Diğer" };
                values = new List<int>(threatListTopTen.Select(x => x.ReportCount));
                var threatListOtherSum = threatListAllData - threatListTopTenCount;
                values.Add(threatListOtherSum);
                break;

            // Charts only the ten largest threats, with no "Other" entry.
            case DataContracts.ReportType.NetworkSystemMostBlockedThreats24:
            case DataContracts.ReportType.MostBlockedThreats24New:


                var mostBlockedThreats24NewListQuery = GetReportQuery.Get<IQueryable<Threat>>(reportCreation, dbContext);
                if (!mostBlockedThreats24NewListQuery.Any()) break;
                // ProjectTo reads the static mapper's configuration, so Init must have run. The
                // sort by ReportCount and the top-ten cut are done inside the projected query.
                var mostBlockedThreats24NewDatas = mostBlockedThreats24NewListQuery.ProjectTo<DataContracts.ThreatDto>(_mapper.ConfigurationProvider).OrderByDescending(x => x.ReportCount).Take(10);

                var mostBlockedThreatsArray = mostBlockedThreats24NewDatas.ToArray();
                chartLabels = new List<string>(mostBlockedThreatsArray.Select(x => x.Name));
                // A trailing zero without a label, like the scan and connection cases.
                values = new List<int>(mostBlockedThreatsArray.Select(x => x.ReportCount)) { 0 };

                break;

            // Same shape as the MostBlockedThreats24New group: the projected top ten by
            // ReportCount, no "Other" label, and a trailing zero.
            case DataContracts.ReportType.NetworkSystemTopMostBlockedThreats:
            case DataContracts.ReportType.NetworkSystemTopMostBlockedThreats24:
            case DataContracts.ReportType.MostBlockedThreatsNew:

                var mostBlockedThreatsNewQuery = GetReportQuery.Get<IQueryable<Threat>>(reportCreation, dbContext);
                if (!mostBlockedThreatsNewQuery.Any()) break;
                var reportNewTemp = mostBlockedThreatsNewQuery.ProjectTo<DataContracts.ThreatDto>(_mapper.ConfigurationProvider).OrderByDescending(x => x.ReportCount).Take(10);
                var mostBlockedThreatsNew = reportNewTemp.ToArray();

                chartLabels = new List<string>(mostBlockedThreatsNew.Select(x => x.Name));
                values = new List<int>(mostBlockedThreatsNew.Select(x => x.ReportCount)) { 0 };
                break;
            // These types have no entry in the header switch, so their table is rendered without a
            // thead.
            case DataContracts.ReportType.NetworkSystemInfectionAlertsList:
            case DataContracts.ReportType.NetworkSystemInfectionAlertsList24:

                var networkSystemInfectionAlertListQuery = GetReportQuery.Get<IQueryable<DataContracts.AlertType>>(reportCreation, dbContext);
                if (!networkSystemInfectionAlertListQuery.Any()) break;

                // Counts per alert type name, with no top-ten cut, no "Other" and no padding.
                var alertTypeCounts = networkSystemInfectionAlertListQuery.Select(x => x.Name)
                    .GroupBy(x => x)
                    .Select(x => new { x.Key, Count = x.Count() })
                    .AsNoTracking();
                foreach (var alertTypeName in alertTypeCounts.Select(x => x.Key)) chartLabels.Add(alertTypeName);
                // The grouped query is enumerated twice, once for labels and once for counts, and
                // the two results are paired by position.
                values = new List<int>(alertTypeCounts.Select(x => x.Count));

                break;

            // This type also has no header entry, so its upload and download rows appear without a
            // heading row.
            case DataContracts.ReportType.DeviceActivities:

                var allInternetActivitiesQuery = GetReportQuery.Get<IQueryable<InternetActivityLog>>(reportCreation, dbContext);
                if (!allInternetActivitiesQuery.Any()) break;

                // Upload and download totals go into doubleValues. values stays empty, so the table
                // uses doubleValues for its rows.
                var uploadSum = allInternetActivitiesQuery.Sum(x => x.Upload);
                var downloadSum = allInternetActivitiesQuery.Sum(x => x.Download);
                // Exactly two labels, matched one-to-one with the two sums in doubleValues.
                chartLabels = new List<string>()
                {
                    reportCreation.Culture == Language.English ? "Upload" : "Yükleme",
                    reportCreation.Culture == Language.English ? "Download" : "İndirme"
                };
                doubleValues = new List<double>()
                {
                    uploadSum,
                    downloadSum
                };
                break;
        }

        // Colours are built for every chart kind, but only pie and doughnut pass them on to
        // CreateGraph.
        if (chartLabels.Any())
        {
            var labelColorIndex = 0;
            // Eleven colours cover ten entries plus "Other". The modulo below reuses them from the
            // start when there are more labels. Example: a twelfth label, at index 11, gets the
            // first colour again.
            var labelColors = new[]
                { "hsl(0, 100%, 50%)", "hsl(147, 50%, 47%)", "hsl(39, 100%, 50%)", "hsl(240, 100%, 50%)", "hsl(300, 76%, 72%)", "hsl(62, 100%, 50%)", "hsl(183, 100%, 50%)", "hsl(74, 100%, 50%)", "hsl(307, 100%, 50%)", "hsl(192, 100%, 50%)", "hsl(119, 100%, 50%)" };
            foreach (var chartLabel in chartLabels)
            {
                // Labels are JavaScript-encoded before being placed inside double quotes, so
                // quotes or backslashes in a name cannot end the string early. A null label
                // becomes "".
                labels += "\"" + JavaScriptEncoder.Default.Encode(chartLabel ?? string.Empty) + "\",";
                colors += "'" + labelColors[labelColorIndex % labelColors.Length] + "',";
                labelColorIndex++;
            }
        }

        // Integers are written in their default string form, each followed by a comma.
        if (values.Any())
            foreach (var data in values)
                datas += data + ",";

        // Invariant culture forces a dot as the decimal separator. A culture that writes 1.5 as
        // "1,5" would otherwise split one value into two array items in the script.
        if (doubleValues.Any())
            foreach (var data in doubleValues)
                datas += data.ToString(CultureInfo.InvariantCulture) + ",";

        var rows = string.Empty;
        // Uses values when it has any entries, otherwise doubleValues. This assumes values has at
        // least as many entries as chartLabels; every case that fills chartLabels keeps that true,
        // and some pad values with extra zeros.
        for (var i = 0; i < chartLabels.Count; i++)
            if (values.Any())
            {
                rows += $"<tr><td style=\"border: 1px solid; padding: 5px; font-weight: bold; \">{WebUtility.HtmlEncode(chartLabels[i])}</td><td style=\"border: 1px solid; padding: 5px; \">{values[i]}</td></tr>";
            }
            else if (doubleValues.Any())
            {
                // This cell uses the interpolated default formatting of the double, which follows
                // the current culture, unlike the invariant text sent to the chart.
                rows += $"<tr><td style=\"border: 1px solid; padding: 5px; font-weight: bold; \">{WebUtility.HtmlEncode(chartLabels[i])}</td><td style=\"border: 1px solid; padding: 5px; \">{doubleValues[i]}</td></tr>";
            }

        // Both headings stay empty for report types missing from the switch below, and then no
        // thead is emitted.
        var tableHeaders = new[]
        {
            string.Empty, string.Empty
        };
        var isEnglish = reportCreation.Culture == Language.English;
        // This relies on the type having been restored after the temporary switches in the
        // MostUsed cases.
        switch (reportCreation.ReportType)
        {
            case DataContracts.ReportType.ApplicationBlocks:
            case DataContracts.ReportType.DeviceProcessBlocks:
            case DataContracts.ReportType.LocationBlocks:
            case DataContracts.ReportType.MostAppliedThreats:
            case DataContracts.ReportType.MostBlockedThreats24New:
            case DataContracts.ReportType.MostBlockedThreats:
            case DataContracts.ReportType.MostAppliedThreats24:
            case DataContracts.ReportType.MostBlockedThreats24:
            case DataContracts.ReportType.MostUsedApplications:
            case DataContracts.ReportType.MostUsedApplicationsNoResult:
            case DataContracts.ReportType.MostUsedProcessNoResult:
            case DataContracts.ReportType.MostUsedProcess:
            case DataContracts.ReportType.NetworkSystemSearchThreatList:
            case DataContracts.ReportType.SearchThreatList:
            case DataContracts.ReportType.NetworkSystemSearchThreatList24:
            case DataContracts.ReportType.SearchThreatList24:
            case DataContracts.ReportType.InfectedThreatList:
                // Header strings are literals from this switch and are inserted into the HTML
                // without encoding.
                tableHeaders[0] = isEnglish ? "Threat" : "Tehdit";
                tableHeaders[1] = isEnglish ? "Report Count" : "Görülme Sayısı";
                break;

            case DataContracts.ReportType.AgentApplications:
            case DataContracts.ReportType.OperatingSystems:
            // RemoteConnectionType gets headers here even though the data switch above has no case
            // for it, so its table has headers and no rows.
            case DataContracts.ReportType.RemoteConnectionType:
            case DataContracts.ReportType.OsDistribution:

                tableHeaders[0] = isEnglish ? "Type" : "Tipi";
                tableHeaders[1] = isEnglish ? "Count" : "Sayı";
                break;

            case DataContracts.ReportType.ActiveInstalledSoftwareList:

                tableHeaders[0] = isEnglish ? "Agent" : "Uygulama";
                tableHeaders[1] = isEnglish ? "Count" : "Sayı";
                break;
            case DataContracts.ReportType.NetworkSystemThreatLog:
            case DataContracts.ReportType.NetworkSystemBlockLogList:
            case DataContracts.ReportType.DpiAppBlockApp24:
            case DataContracts.ReportType.DpiAppBlockThreat24:
            case DataContracts.ReportType.DpiAppBlockApp:
            case DataContracts.ReportType.DpiAppBlockThreat:
            case DataContracts.ReportType.BlockLogList:

                tableHeaders[0] = isEnglish ? "Application Name" : "Uygulama Adı";
                tableHeaders[1] = isEnglish ? "Count" : "Sayı";
                break;

            case DataContracts.ReportType.ScanResult:
            case DataContracts.ReportType.ScanResult24:

                tableHeaders[0] = isEnglish ? "Status" : "Durum";
                tableHeaders[1] = isEnglish ? "Count" : "Sayı";
                break;

            case DataContracts.ReportType.ScanNoResult:
            case DataContracts.ReportType.ScanNoResult24:

                tableHeaders[0] = isEnglish ? "Status" : "Durum";
                tableHeaders[1] = isEnglish ? "Count" : "Sayı";
                break;

            case DataContracts.ReportType.DeviceInstalledApplication:
            case DataContracts.ReportType.InstalledBrowserList:
            case DataContracts.ReportType.BrowserInstalled:
                tableHeaders[0] = isEnglish ? "Platform" : "Platform";
                tableHeaders[1] = isEnglish ? "Count" : "Sayı";
                break;
            case DataContracts.ReportType.InternetBandwidthUsageInformation:
            case DataContracts.ReportType.BusinessInformationsBetweenDates:
            case DataContracts.ReportType.BusinessOperations:
            case DataContracts.ReportType.BusinessInternetActivities:
            case DataContracts.ReportType.NetworkSystemInternetActivities:
                tableHeaders[0] = isEnglish ? "Type" : "Tipi";
                tableHeaders[1] = isEnglish ? "Value (MB)" : "Değer (MB)";
                break;
        }

        var headers = string.Empty;
        // Only the first heading is checked. Every case in the switch above sets both headings
        // together.
        if (!string.IsNullOrEmpty(tableHeaders[0]))
            headers = $"<thead><tr><th style=\"border: 1px solid; padding: 5px; font-weight: bold; background-color: #dddddd; \">{tableHeaders[0]}</th><th style=\"border: 1px solid; padding: 5px; font-weight: bold; background-color: #dddddd; \">{tableHeaders[1]}</th></tr></thead>";

        // The chart kind controls the script type and the table layout. Undefined, or any value
        // not listed, leaves graph empty, so the rows and headers built above are discarded.
        switch (reportCreation.GraphicalReportType)
        {
            //Line
            case GraphicalReportType.Line:
                graph = CreateGraph(labels, datas, "line");
                graph += $"<table>{headers}<tbody>{rows}</tbody></table>";
                break;

            //Bar
            case GraphicalReportType.Bar:
                graph = CreateGraph(labels, datas, "bar");
                graph += $"<table>{headers}<tbody>{rows}</tbody></table>";
                break;

            //Pie
            case GraphicalReportType.Pie:
                graph = CreateGraph(labels, datas, "pie", colors, true);
                // Pie and doughnut tables are pushed down 230px, unlike line and bar.
                graph += $"<table style=\"margin-top: 230px\">{headers}<tbody>{rows}</tbody></table>";
                break;

            //Doughnut
            case GraphicalReportType.Doughnut:
                graph = CreateGraph(labels, datas, "doughnut", colors, true);
                graph += $"<table style=\"margin-top: 230px\">{headers}<tbody>{rows}</tbody></table>";
                break;

            case GraphicalReportType.Undefined:
                break;
        }

        #endregion

        page.Append(graph);
        return page;
    }

    /// <summary>
    /// Expects labels and datas as comma-terminated element lists, which it wraps in square
    /// brackets. The script targets the element with id "buyers", so the host page must contain
    /// one. The line/bar branch is chosen only by type; any other string gets the pie/doughnut
    /// layout.
    /// </summary>
    private static string CreateGraph(string labels, string datas, string type, string? color = null, bool isDisplay = false)
    {
        // Line and bar use one fixed colour for every bar. With isDisplay set, the per-label
        // colour list becomes an array, and a null colour turns into "[]".
        var backgroundColor = "'#9DB86D'";
        if (isDisplay)
        {
            backgroundColor = "[" + color + "]";
        }

        if (type == "line" || type == "bar")
        {
            var result = "<script>";
            // The script is assembled as plain text. Labels and datas are inserted unchanged, so
            // their quoting and encoding must already be done by the caller.
            result += "\nnew Chart(document.getElementById(\"buyers\"), {";
            result = result + "\ntype: '" + type + "',";
            result += "\ndata: {";
            result = result + "\nlabels: [" + labels + "],";
            result += "\ndatasets: [{";
            result += "\nlabel:\"\",";
            result = result + "\nbackgroundColor: " + backgroundColor + ",";
            result = result + "\ndata: [" + datas + "]";
            result += "\n}]},";
            result += "\noptions: {";
            result += "\nresponsive: true,";
            result += "\nmaintainAspectRatio: false,";
            result += "\nscales: {";
            // The x axis starts at zero with a step of 1 and auto-skipping turned off. The y axis
            // is only told to begin at zero.
            result += "\nxAxes: [{";
            result += "\nticks: {";
            result += "\nbeginAtZero:true,";
            result += "\nstepSize: 1,";
            result += "\nmin: 0,";
            result += "\nautoSkip: false";
            result += "\n}\n}], ";
            result += "\nyAxes: [{";
            result += "\nticks: {";
            result += "\nbeginAtZero:true,";
            result += "\n}\n}]";
            result += " \n}\n}\n});";
            result += "\n</script>";
            return result;
        }
        else
        {
            var result = "<script>";
            result += "\nnew Chart(document.getElementById(\"buyers\"), {";
            result = result + "\ntype: '" + type + "',";
            result += "\ndata: {";
            result = result + "\nlabels: [" + labels + "],";
            result += "\ndatasets: [{";
            result = result + "\nbackgroundColor: " + backgroundColor + ",";
            result = result + "\ndata: [" + datas + "]";
            result += "\n}]},";
            // The legend labels are set to small black text. Unlike the line and bar branch, there
            // is no axis configuration here.
            result += "\n options:{ legend: {";
            result += "\nlabels: { fontColor: 'black', fontSize: 8},";
            result += "}},";
            // The plugin hooks chart initialisation to replace the legend's afterFit, so the
            // legend box is made 20 pixels taller than fitted.
            result += " plugins: [{";
            result += "\n beforeInit: function (chart, options) {";
            result += " \n chart.legend.afterFit = function () {";
            result += "\n this.height = this.height + 20; }; ";
            result += "\n}}] \n });";
            result += "\n</script>";
            return result;
        }
    }
}
