using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Report
{
    /// <summary>
    /// Holds a static mapper that is set through Init, and builds the query of each report: raw
    /// SQL (string) for the threat summaries, an IQueryable for the others. The rows are limited to
    /// the devices and groups chosen in the request (a group with every group below it).
    /// </summary>
    public class GetReportQuery
    {
        private static IMapper _mapper;
        public static void Init(IMapper mapper)
        {
            _mapper = mapper;
        }

        /// <summary>
        /// T is what the caller reads: string for the threat SQL, or IQueryable of Device, Agent,
        /// ServerTask, Threat, ThreatLog, ThreatLogDto, FileScanLogEntry,
        /// InstalledApplicationExportDto, InfectedDevicesDto, AuditLog, InternetActivityLog,
        /// DeactivatedUsersDto or AlertType. userId, when given, keeps the server tasks that user
        /// created.
        /// </summary>
        public static T Get<T>(ReportCreation reportCreation, ValvarelDbContext dbContext, Guid? userId = null)
        {
            object result;
            var reportType = reportCreation.ReportType;
            var days = GetDays(reportType);
            DateTime? since = days.HasValue ? DateTime.UtcNow.AddDays(-days.Value) : null;

            if (typeof(T) == typeof(string))
            {
                result = GetThreatSql(reportCreation, dbContext, days);
            }
            else if (typeof(T) == typeof(IQueryable<Device>))
            {
                result = FilterDevices(reportCreation, dbContext, dbContext.Devices.Include(x => x.Group));
            }
            else if (typeof(T) == typeof(IQueryable<Agent>))
            {
                var devices = FilterDevices(reportCreation, dbContext, dbContext.Devices);
                result = dbContext.Agents.Where(x => devices.Any(d => d.Id == x.DeviceId));
            }
            else if (typeof(T) == typeof(IQueryable<ServerTask>))
            {
                var serverTasks = dbContext.ServerTasks.AsQueryable();
                if (userId.HasValue)
                {
                    serverTasks = serverTasks.Where(x => x.CreatedByUserId == userId);
                }
                if (since.HasValue)
                {
                    serverTasks = serverTasks.Where(x => x.CreationTime > since.Value);
                }
                result = serverTasks;
            }
            else if (typeof(T) == typeof(IQueryable<Threat>))
            {
                var threats = dbContext.Threats.AsQueryable();
                if (since.HasValue)
                {
                    threats = threats.Where(x => x.ModificationTime > since.Value);
                }
                result = threats;
            }
            else if (typeof(T) == typeof(IQueryable<ThreatLog>))
            {
                result = FilterFileScanLogs(reportCreation, dbContext, since).ProjectTo<ThreatLog>(_mapper.ConfigurationProvider);
            }
            else if (typeof(T) == typeof(IQueryable<ThreatLogDto>))
            {
                result = FilterFileScanLogs(reportCreation, dbContext, since).ProjectTo<ThreatLogDto>(_mapper.ConfigurationProvider);
            }
            else if (typeof(T) == typeof(IQueryable<FileScanLogEntry>))
            {
                result = FilterFileScanLogs(reportCreation, dbContext, since);
            }
            else if (typeof(T) == typeof(IQueryable<AlertType>))
            {
                result = FilterFileScanLogs(reportCreation, dbContext, since).Select(x => new AlertType { Name = x.Threat.Name, DetectedAt = x.DetectedAt });
            }
            else if (typeof(T) == typeof(IQueryable<InstalledApplicationExportDto>))
            {
                var devices = FilterDevices(reportCreation, dbContext, dbContext.Devices);
                var applications = dbContext.InstalledApplications.Where(x => devices.Any(d => d.Id == x.DeviceId));
                if (!string.IsNullOrEmpty(reportCreation.InstalledApplicationName))
                {
                    applications = applications.Where(x => x.Name == reportCreation.InstalledApplicationName);
                }
                result = applications.ProjectTo<InstalledApplicationExportDto>(_mapper.ConfigurationProvider);
            }
            else if (typeof(T) == typeof(IQueryable<InfectedDevicesDto>))
            {
                // A device is infected when one of its agents reported a file or URL threat.
                result = FilterDevices(reportCreation, dbContext, dbContext.Devices)
                    .Where(x => x.Agents.Any(a => a.FileScanLogEntries.Any() || a.UrlScanLogEntries.Any()))
                    .OrderByDescending(x => x.LastSeenTime)
                    .ProjectTo<InfectedDevicesDto>(_mapper.ConfigurationProvider);
            }
            else if (typeof(T) == typeof(IQueryable<AuditLog>))
            {
                result = FilterAuditLogs(reportCreation, dbContext.AuditLogs.AsQueryable(), since).OrderByDescending(x => x.CreationTime);
            }
            else if (typeof(T) == typeof(IQueryable<InternetActivityLog>))
            {
                var devices = FilterDevices(reportCreation, dbContext, dbContext.Devices);
                var logs = dbContext.InternetActivityLogs.Where(x => devices.Any(d => d.Id == x.DeviceId));
                if (since.HasValue)
                {
                    logs = logs.Where(x => x.CreationTime > since.Value);
                }
                result = logs;
            }
            else if (typeof(T) == typeof(IQueryable<DeactivatedUsersDto>))
            {
                // The audit entries of console users made inactive by the system (no host address).
                result = dbContext.AuditLogs.Where(log =>
                        log.AuditLogDomain == AuditLogDomain.User &&
                        log.AuditLogActionType == AuditLogActionType.InactiveUser &&
                        log.HostAddress == null)
                    .ProjectTo<DeactivatedUsersDto>(_mapper.ConfigurationProvider);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(T), typeof(T), null);
            }

            return (T)result;
        }

        /// <summary>
        /// The time window of the report in days, by its name: last 24 hours, 7 days or 30 days;
        /// null for every row.
        /// </summary>
        private static int? GetDays(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.ThreatsSeenLast24Hours:
                    return 1;
                case ReportType.ThreatsSeenLast7Days:
                    return 7;
                case ReportType.ThreatsLast30Days:
                case ReportType.QuarantineLast30Days:
                case ReportType.ServerTasksLast30Days:
                case ReportType.FirewallThreatsLast30Days:
                case ReportType.FileThreatsLast30Days:
                case ReportType.InternetActivitiesLast30Days:
                    return 30;
                default:
                    return null;
            }
        }

        /// <summary>
        /// File-threat reports read FileScanLogEntries; every other threat report reads
        /// UrlScanLogEntries. Quarantine reports keep the entries whose action was Quarantine.
        /// </summary>
        private static bool IsFileThreatReport(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.FileThreats:
                case ReportType.TopFileThreats:
                case ReportType.FileThreatsLast30Days:
                case ReportType.Quarantine:
                case ReportType.QuarantineLast30Days:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsQuarantineReport(ReportType reportType)
        {
            return reportType == ReportType.Quarantine || reportType == ReportType.QuarantineLast30Days;
        }

        /// <summary>
        /// One row per threat (ThreatDto columns) with its report count and the number of distinct
        /// agents that reported it. The caller appends the ORDER BY (ExpressionHelper.LoopIt).
        /// </summary>
        private static string GetThreatSql(ReportCreation reportCreation, ValvarelDbContext dbContext, int? days)
        {
            var logTable = IsFileThreatReport(reportCreation.ReportType) ? "FileScanLogEntries" : "UrlScanLogEntries";
            var join = string.Empty;
            var conditions = new List<string>();

            // The callers run this text without parameters, so the chosen Guids (from the
            // request's typed lists) are written into it; the time window is computed by the
            // database.
            var groupIds = SelectedGroupIds(reportCreation, dbContext);
            var deviceIds = reportCreation.DeviceIds?.Where(x => x != Guid.Empty).ToList();
            if (groupIds != null || (deviceIds != null && deviceIds.Any()))
            {
                join = " INNER JOIN \"Agents\" A ON A.\"Id\" = F.\"AgentId\" INNER JOIN \"Devices\" D ON D.\"Id\" = A.\"DeviceId\"";
                var deviceConditions = new List<string>();
                if (groupIds != null)
                {
                    deviceConditions.Add(groupIds.Any() ? $"D.\"GroupId\" IN ({string.Join(", ", groupIds.Select(x => $"'{x.Value}'"))})" : "1 = 0");
                }
                if (deviceIds != null && deviceIds.Any())
                {
                    deviceConditions.Add($"D.\"Id\" IN ({string.Join(", ", deviceIds.Select(x => $"'{x}'"))})");
                }
                conditions.Add("(" + string.Join(" OR ", deviceConditions) + ")");
            }
            if (days.HasValue)
            {
                conditions.Add($"F.\"DetectedAt\" > {DaysAgoSql(dbContext, days.Value)}");
            }
            if (IsQuarantineReport(reportCreation.ReportType))
            {
                conditions.Add($"F.\"Action\" = {(int)ScanAction.Quarantine}");
            }
            if (reportCreation.SelectedThreats != null && reportCreation.SelectedThreats.Any())
            {
                conditions.Add($"F.\"ThreatId\" IN ({string.Join(", ", reportCreation.SelectedThreats.Select(x => $"'{x}'"))})");
            }
            var where = conditions.Any() ? " WHERE " + string.Join(" AND ", conditions) : string.Empty;

            return $@"SELECT T.""Id"" AS ""Id"", T.""Name"" AS ""Name"", T.""CreationTime"" AS ""FirstSeenTime"", T.""ModificationTime"" AS ""LastSeenTime"", C.""ReportCount"" AS ""ReportCount"", C.""AffectedDeviceCount"" AS ""AffectedDeviceCount"", T.""ThreatType"" AS ""ThreatType""
FROM (SELECT F.""ThreatId"" AS ""ThreatId"", COUNT(*) AS ""ReportCount"", COUNT(DISTINCT F.""AgentId"") AS ""AffectedDeviceCount""
FROM ""{logTable}"" F{join}{where}
GROUP BY F.""ThreatId"") C
INNER JOIN ""Threats"" T ON T.""Id"" = C.""ThreatId""";
        }

        /// <summary>
        /// The current time minus some days, in the database's own SQL.
        /// </summary>
        private static string DaysAgoSql(ValvarelDbContext dbContext, int days)
        {
            return dbContext.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL"
                ? $"(NOW() - INTERVAL '{days} days')"
                : $"DATEADD(day, -{days}, GETUTCDATE())";
        }

        /// <summary>
        /// The chosen groups with every group below them; null when no group was chosen.
        /// </summary>
        private static List<Guid?> SelectedGroupIds(ReportCreation reportCreation, ValvarelDbContext dbContext)
        {
            var groupIds = reportCreation.GroupIds?.Where(x => x != Guid.Empty).ToList();
            if (groupIds == null || !groupIds.Any())
            {
                return null;
            }
            return ExpressionHelper.GetGroupIdsWithChildren(dbContext, groupIds);
        }

        /// <summary>
        /// Devices of the chosen groups (with their subgroups) and the chosen devices; all devices
        /// when neither is chosen.
        /// </summary>
        private static IQueryable<Device> FilterDevices(ReportCreation reportCreation, ValvarelDbContext dbContext, IQueryable<Device> devices)
        {
            var groupIds = SelectedGroupIds(reportCreation, dbContext);
            var deviceIds = reportCreation.DeviceIds?.Where(x => x != Guid.Empty).ToList();
            var hasDevices = deviceIds != null && deviceIds.Any();
            if (groupIds != null && hasDevices)
            {
                return devices.Where(x => deviceIds.Contains(x.Id) || groupIds.Contains(x.GroupId));
            }
            if (groupIds != null)
            {
                return devices.Where(x => groupIds.Contains(x.GroupId));
            }
            if (hasDevices)
            {
                return devices.Where(x => deviceIds.Contains(x.Id));
            }
            return devices;
        }

        private static IQueryable<FileScanLogEntry> FilterFileScanLogs(ReportCreation reportCreation, ValvarelDbContext dbContext, DateTime? since)
        {
            var devices = FilterDevices(reportCreation, dbContext, dbContext.Devices);
            var logs = dbContext.FileScanLogEntries.Where(x => devices.Any(d => d.Id == x.Agent.DeviceId));
            if (since.HasValue)
            {
                logs = logs.Where(x => x.DetectedAt > since.Value);
            }
            if (IsQuarantineReport(reportCreation.ReportType))
            {
                logs = logs.Where(x => x.Action == ScanAction.Quarantine);
            }
            if (reportCreation.SelectedThreats != null && reportCreation.SelectedThreats.Any())
            {
                logs = logs.Where(x => reportCreation.SelectedThreats.Contains(x.ThreatId));
            }
            return logs;
        }

        /// <summary>
        /// The audit filters of the request; a filter left at its default value is not applied.
        /// </summary>
        private static IQueryable<AuditLog> FilterAuditLogs(ReportCreation reportCreation, IQueryable<AuditLog> auditLogs, DateTime? since)
        {
            var filter = reportCreation.ReportByFilter;
            if (filter != null)
            {
                if (filter.SeverityType != default)
                {
                    auditLogs = auditLogs.Where(x => x.AuditLogSeverity == filter.SeverityType);
                }
                if (filter.ActionType != default)
                {
                    auditLogs = auditLogs.Where(x => x.AuditLogActionType == filter.ActionType);
                }
                if (filter.DomainType != default)
                {
                    auditLogs = auditLogs.Where(x => x.AuditLogDomain == filter.DomainType);
                }
                if (filter.RoleType != default)
                {
                    auditLogs = auditLogs.Where(x => x.Role == filter.RoleType);
                }
            }
            if (since.HasValue)
            {
                auditLogs = auditLogs.Where(x => x.CreationTime > since.Value);
            }
            return auditLogs;
        }
    }
}
