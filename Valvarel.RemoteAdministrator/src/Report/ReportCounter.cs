/*
 * Counts the rows a report would produce by switching on the report type and asking
 * GetReportQuery.Get for either a raw SQL string or an IQueryable, chosen by its type argument.
 * SQL strings are run through GetModelFromQuery<ThreatDto> and counted in memory, giving
 * already-completed tasks, while most IQueryables are counted by Entity Framework's CountAsync.
 * The combined threat totals switch ReportType on the caller's object between two builds, so that
 * object must not be used elsewhere during the call. Two helpers scale a counter by fixed
 * multipliers.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Report;

public class ReportCounter
{
    /// <summary>
    /// userId reaches the query builder only for the file-threat half of threat totals,
    /// FileThreats, MobileThreat, server tasks and audit logs; every other type builds its query
    /// without it.
    /// </summary>
    internal static Task<int> GetTotal(
        ReportCreation reportCreation, 
        ValvarelDbContext dbContext,
        Guid? userId = null)
    {
        var reportType = reportCreation.ReportType;

        switch (reportType)
        {
            case ReportType.Threats:
            case ReportType.NotQuarantinedThreat:
            {
                // Threat totals combine two raw SQL results: the threat query, then the file-threat
                // query built from the same request with its type switched.
                var thrQuery = GetReportQuery.Get<string>(reportCreation, dbContext);                

                // Count() enumerates the materialized rows in memory rather than issuing a SQL
                // COUNT.
                var thrCount = dbContext.Database.GetModelFromQuery<ThreatDto>(thrQuery, reportCreation.ReportByFilter?.FilterValue ?? string.Empty).Count();
                
                //Shadow copy
                var oldReportType = reportCreation.ReportType;
                
                // The report type is changed on the caller's object so the query builder produces
                // the file-threat query; it is put back afterwards. If a call in between throws,
                // the caller's object keeps FileThreats.
                reportCreation.ReportType = ReportType.FileThreats;
                
                // Only the file-threat half receives userId; the threat half is built without it.
                var quarantineQuery = GetReportQuery.Get<string>(reportCreation, dbContext, userId);
                
                thrCount += dbContext.Database.GetModelFromQuery<ThreatDto>(quarantineQuery, reportCreation.ReportByFilter?.FilterValue ?? string.Empty).Count();
                
                //Restore copy
                reportCreation.ReportType = oldReportType;
                
                // For example, 3 threat rows plus 5 file-threat rows return 8.
                return Task.FromResult(thrCount);
            }
            // Sums the same two-query pattern with MobileThreat as the second type, but passes no
            // filter value and no userId to either query.
            case ReportType.MobileThreats:
            {
                var mobileThrQuery = GetReportQuery.Get<string>(reportCreation, dbContext);

                var mobileThrCount = dbContext.Database.GetModelFromQuery<ThreatDto>(mobileThrQuery).Count();

                reportCreation.ReportType = ReportType.MobileThreat;

                var mobileQuarantineQuery = GetReportQuery.Get<string>(reportCreation, dbContext);

                mobileThrCount += dbContext.Database.GetModelFromQuery<ThreatDto>(mobileQuarantineQuery).Count();

                // The type is set back to the value this case was entered with.
                reportCreation.ReportType = ReportType.MobileThreats;

                return Task.FromResult(mobileThrCount);
            }
            // A single raw SQL query whose materialized rows are counted.
            case ReportType.FileThreatsLast30Days:
            case ReportType.MobileDeviceThreatCount:
            {
                var deviceThrQuery = GetReportQuery.Get<string>(reportCreation, dbContext);    
                
                var deviceThrCount = dbContext.Database.GetModelFromQuery<ThreatDto>(deviceThrQuery).Count();
                
                return Task.FromResult(deviceThrCount);
            }
            case ReportType.ThreatsBehaviourLogs:
            {
                var query = GetReportQuery.Get<IQueryable<ThreatLog>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            case ReportType.Quarantine:
            {
                return GetReportQuery.Get<IQueryable<FileScanLogEntry>>(reportCreation, dbContext).CountAsync();
            }
            case ReportType.Devices:
            {
                // Projecting to Id before counting still yields one value per device row.
                return GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext)
                    .Select(x => x.Id).CountAsync();
            }
            case ReportType.Agents:
            {
                return GetReportQuery.Get<IQueryable<Agent>>(reportCreation, dbContext)
                    .Select(x => x.Id).CountAsync();
            }
            case ReportType.ServerTasks:
            case ReportType.ServerTasksLast30Days:
            {
                return GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, userId).CountAsync();
            }
            case ReportType.MobileDevices:
            {
                return GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext)
                    .CountAsync();
            }
            
            case ReportType.FileThreats:
            case ReportType.MobileThreat:
            {
                var query = GetReportQuery.Get<string>(reportCreation, dbContext, userId);

                var count = dbContext.Database.GetModelFromQuery<ThreatDto>(query).Count();

                return Task.FromResult(count);
            }
            // Each case label has its own guard, so only DevicesThatInstalledSpecificApp is
            // conditional; the other listed types always count 0.
            case ReportType.Undefined:
            case ReportType.ThreatSummary:
            case ReportType.DeviceSummary:
            case ReportType.Dashboard:
            case ReportType.MobileFileScanLog:
            case ReportType.ApplicationComplianceByDevice:
            // Case labels are tried in textual order, so this guarded label is tested before the
            // unguarded one below; with no application name the count is 0.
            case ReportType.DevicesThatInstalledSpecificApp
                when 
                reportCreation.InstalledApplicationName is null &&
                reportCreation.ReportType == ReportType.DevicesThatInstalledSpecificApp:
            {
                return Task.FromResult(0);
            }
            case ReportType.ApplicationsOnDevices:
            case ReportType.PatchNeededApplications:
            // DevicesThatInstalledSpecificApp reaches this block only when
            // InstalledApplicationName is set.
            case ReportType.DevicesThatInstalledSpecificApp:
            {
                var query = GetReportQuery.Get<IQueryable<InstalledApplicationExportDto>>(reportCreation, dbContext);

                // Only the patch-needed report narrows the shared installed-applications query
                // before counting.
                if (reportCreation.ReportType == ReportType.PatchNeededApplications)
                {
                    query = query.Where(x => x.IsPatchNeeded);
                }

                return query.CountAsync();
            }
            case ReportType.ApplicationsOnSelectedDevicesAndOrGroups:
            {
                var query = GetReportQuery.Get<IQueryable<InstalledApplicationExportDto>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            case ReportType.ThreatLogs:
            {
                var query = GetReportQuery.Get<IQueryable<ThreatLogDto>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            case ReportType.HardwaresOnDevices:
            {
                var query = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            case ReportType.DevicesWithoutPatch:
            {
                var query = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            case ReportType.InfectedDevices:
            {
                var query = GetReportQuery.Get<IQueryable<InfectedDevicesDto>>(reportCreation, dbContext);

                // Counted with the synchronous Count and wrapped in a completed task, unlike the
                // CountAsync cases.
                return Task.FromResult(query.Count());
            }

            case ReportType.AuditLogs:
            {
                var query = GetReportQuery.Get<IQueryable<AuditLog>>(reportCreation, dbContext, userId);

                return Task.FromResult(query.Count());
            }
            case ReportType.InternetActivities:
            case ReportType.InternetActivitiesLast30Days:
            case ReportType.TopInternetActivities:
            {
                var query = GetReportQuery.Get<IQueryable<InternetActivityLog>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            case ReportType.DeactivatedUsers:
            {
                var query = GetReportQuery.Get<IQueryable<DeactivatedUsersDto>>(reportCreation, dbContext);

                return query.CountAsync();
            }
            // Any ReportType value not listed above throws, with the offending value carried in
            // the exception.
            default:
                throw new ArgumentOutOfRangeException(nameof(reportCreation.ReportType), reportCreation.ReportType, null);
        }
    }

    internal static readonly int _tenThousand = 10000;
    internal static readonly int _oneHundredThousand = 100000;

    /// <summary>
    /// For example, a counter of 3 returns 30,000; in the default unchecked context a counter above
    /// 214,748 wraps past int.MaxValue.
    /// </summary>
    internal static int TenThousandByCounter(int counter)
    {
        return counter * _tenThousand;
    }
    
    /// <summary>
    /// For example, a counter of 2 returns 200,000; counters above 21,474 wrap past int.MaxValue in
    /// the default unchecked context.
    /// </summary>
    internal static int OneHundredThousandByCounter(int counter)
    {
        return counter * _oneHundredThousand;
    }
}
