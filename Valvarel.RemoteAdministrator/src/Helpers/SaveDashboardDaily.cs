/*
 * Keeps rolling 30-day threat dashboard series in stored settings. For each day a series holds the
 * number of distinct devices with file or URL scan log entries and the number of those entries.
 * CheckSaveTimeForAll keeps one global series under the "DashboardLastThirtyDays" setting key.
 * CheckSaveTimeForUsers keeps one series inside each partner user's JSON setting, counting only
 * devices reached through that partner's permitted groups. While its static first-run flag is set,
 * each method runs a rebuild pass through UpdateAll or UpdateAllForUser; otherwise it works only
 * during the 23:00 UTC hour, shifting the window by one day, rebuilding after a longer gap and
 * overwriting the last slot with today's counts.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Helpers;

public class SaveDashboardDaily
{
    /// <summary>
    /// Process-wide flag that stays true until the first CheckSaveTimeForAll call has passed the
    /// stored series to UpdateAll, so the first call after start-up rebuilds stale slots at any
    /// hour.
    /// </summary>
    private static bool _atFirst = true;
    /// <summary>
    /// Partner counterpart of the flag above. It stays true while there are no partner settings,
    /// and it is cleared inside the partner loop, so on the run that clears it only the first
    /// partner processed gets the start-up rebuild.
    /// </summary>
    private static bool _atFirstForUser = true;

    /// <summary>
    /// Refreshes the global series. Apart from the first call, each call that falls outside the
    /// 23:00 UTC hour returns right after the time checks.
    /// </summary>
    public static void CheckSaveTimeForAll()
    {
        try
        {
            // A new context is built from the host connection string on every call and disposed
            // when the method ends, so no tracked entities carry over between runs.
            var dbContextOptionBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            dbContextOptionBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            using var _dbContext = new ValvarelDbContext(dbContextOptionBuilder.Options, null);

            var now = DateTime.UtcNow;
            // Worked example: at 14:25 UTC, today becomes the next midnight and dayDateTime
            // becomes 23:00 of the current UTC day, so every day in the series is labelled at
            // 23:00.
            var today = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0).AddDays(1);
            var dayDateTime = today.AddHours(-1);

            var threatLogData = _dbContext.Settings.FirstOrDefault(x => x.Key == "DashboardLastThirtyDays");

            // Index 0 is 29 days before dayDateTime (x = 0 gives -29) and index 29 is dayDateTime
            // itself (x = 29 gives 0), so the last slot always stands for the current day.
            var timeSeries = Enumerable
                .Range(0, 30)
                .Select(x => dayDateTime.AddDays(-30 + 1 + x))
                .ToArray();

            if (_atFirst)
            {
                // UpdateAll does nothing when no row exists, so on an empty table the first run
                // creates the row below only if it falls in the 23:00 hour.
                UpdateAll(threatLogData, timeSeries, _dbContext);
                _atFirst = false;
            }

            // The rest of the method runs on every call between 23:00 and 23:59 UTC, and each of
            // those calls rewrites the current day's slot.
            if (now.Hour != dayDateTime.Hour)
                return;

            var affectedDevices = new int[30];
            Array.Clear(affectedDevices, 0, affectedDevices.Length);
            // A missing row is created with zero counts and saved. It is then read back so the
            // Update further down targets the stored entity.
            if (threatLogData == null)
            {
                _dbContext.Settings.Add(new Setting()
                {
                    Key = "DashboardLastThirtyDays",
                    Value = JsonConvert.SerializeObject(new
                    {
                        TimeSeries = timeSeries,
                        AffectedDevices = affectedDevices,
                        DeviceSeenCount = affectedDevices
                    })
                });
                _dbContext.SaveChanges();
                threatLogData = _dbContext.Settings.FirstOrDefault(x => x.Key == "DashboardLastThirtyDays");
            }

            if (threatLogData == null)
                return;

            var model = JsonConvert.DeserializeObject<ThreatLogByDay>(threatLogData.Value);
            if (model == null)
                return;

            // Latest stored day, compared with the current day to decide whether the count window
            // must move.
            today = model.CreationDateTime.Max(x => x.Date);
            var creationDateTime = today.Date;
            // If the stored last day is yesterday, the counts shift by one slot. If it is two or
            // more days back, UpdateAll rebuilds and saves, and the method returns. If it is
            // already today, as on a second call in the same hour, nothing shifts and slot 29 is
            // overwritten.
            if (dayDateTime.Date > creationDateTime)
            {
                today = dayDateTime.AddDays(-1);
                if (today.Date != creationDateTime.Date)
                {
                    UpdateAll(threatLogData, timeSeries, _dbContext);
                    return;
                }

                // Drops the oldest day and appends a zero for today, keeping 30 entries. Only the
                // counts move; the dates written back come from the freshly built timeSeries.
                model.AffectedDeviceCount.RemoveAt(0);
                model.AffectedDeviceCount.Add(0);
                model.ReportCount.RemoveAt(0);
                model.ReportCount.Add(0);
            }

            // The date filter runs in the database and the grouping in memory. AffectedDevice
            // counts distinct DeviceIds, while ReportCountFromDevices counts every entry. Example:
            // entries from devices A, A and B give 2 and 3.
            var dataForFileLog = _dbContext.FileScanLogEntries
                .Select(x => new { x.DetectedAt.Date, x.Agent.DeviceId })
                .Where(x => dayDateTime.Date == x.Date)
                .AsEnumerable()
                .GroupBy(x => x.Date)
                .Select(x => new
                {
                    Date = x.Key,
                    AffectedDevice = x.GroupBy(c => c.DeviceId).Select(c => c.Key).Count(),
                    ReportCountFromDevices = x.Select(c => c.DeviceId).Count()
                }).FirstOrDefault();

            // Same daily count over URL scan entries, grouped on the date part of DetectedAt.
            var dataForUrlLog = _dbContext.UrlScanLogEntries
                .Select(x => new { x.DetectedAt, x.Agent.DeviceId })
                .Where(x => dayDateTime.Date == x.DetectedAt.Date)
                .AsEnumerable()
                .GroupBy(x => x.DetectedAt.Date)
                .Select(x => new
                {
                    Date = x.Key,
                    AffectedDevice = x.GroupBy(c => c.DeviceId).Select(c => c.Key).Count(),
                    ReportCountFromDevices = x.Select(c => c.DeviceId).Count()
                }).FirstOrDefault();

            var affectedDeviceCount = model.AffectedDeviceCount.ToArray();
            var reportCount = model.ReportCount.ToArray();
            // File and URL figures are added, so a device that appears in both logs counts once in
            // each. Device A in both gives an affected count of 2.
            var affectedDevicesToday = (dataForFileLog?.AffectedDevice ?? 0) + (dataForUrlLog?.AffectedDevice ?? 0);
            var reportCountToday = (dataForFileLog?.ReportCountFromDevices ?? 0) + (dataForUrlLog?.ReportCountFromDevices ?? 0);

            // Slot 29 is the current day, so the stored arrays must hold at least 30 entries here.
            if (!affectedDeviceCount[29].Equals(affectedDevicesToday))
            {
                affectedDeviceCount[29] = affectedDevicesToday;
            }

            if (!reportCount[29].Equals(reportCountToday))
            {
                reportCount[29] = reportCountToday;
            }

            // SetDashboardData rewrites threatLogData.Value in place. Update followed by
            // SaveChanges then stores it.
            SetDashboardData(threatLogData, affectedDeviceCount, reportCount, timeSeries);

            _dbContext.Settings.Update(threatLogData);
            _dbContext.SaveChanges();
        }
        catch (Exception ex)
        {
            // Any exception goes to the handler and its result is ignored. Anything saved earlier
            // in the call, such as a newly created row or an UpdateAll rebuild, stays saved.
            weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish);
        }
    }

    /// <summary>
    /// Per-partner version of CheckSaveTimeForAll. It writes each partner's series back into that
    /// partner's own JSON setting.
    /// </summary>
    public static void CheckSaveTimeForUsers()
    {
        try
        {
            var dbContextOptionBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            dbContextOptionBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

            using var _dbContext = new ValvarelDbContext(dbContextOptionBuilder.Options, null);
            var now = DateTime.UtcNow;
            var today = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0).AddDays(1);
            var dayDateTime = today.AddHours(-1);

            // Partners are loaded as tracked entities with User and PermittedGroups. Because they
            // are tracked, assigning partner.Value later is picked up by SaveChanges.
            var users = _dbContext.SettingsForPartnerUser
                .Include(x => x.User).ThenInclude(x => x.PermittedGroups)
                .ToList();
            if (users.Any())
            {
                // After the first run, partners are processed only during the 23:00 UTC hour.
                if (!_atFirstForUser && now.Hour != dayDateTime.Hour)
                    return;

                foreach (var partner in users)
                {
                    var settingValues = JsonConvert.DeserializeObject<SettingTypeForPartner>(partner.Value);

                    // The Setting is never attached to the context. It only carries the partner's
                    // series string so the shared helpers, which take a Setting, can read it and
                    // rewrite Value.
                    var thirtyDaysData = new Setting();
                    thirtyDaysData.Value = settingValues.DashboardLastThirtyDays;

                    var timeSeries = Enumerable
                    .Range(0, 30)
                    .Select(x => dayDateTime.AddDays(-30 + 1 + x))
                    .ToArray();

                    if (_atFirstForUser)
                    {
                        // UpdateAllForUser also rewrites thirtyDaysData.Value, unless it returns
                        // early with an empty string because the partner has no permitted groups
                        // or no matching devices.
                        settingValues.DashboardLastThirtyDays = UpdateAllForUser(thirtyDaysData, timeSeries, _dbContext, partner.User);
                        _atFirstForUser = false;
                    }

                    var affectedDevices = new int[30];
                    Array.Clear(affectedDevices, 0, affectedDevices.Length);

                    // Only an empty string counts as having no series. A zero series is seeded and
                    // rebuilt, and if the rebuild returns empty the zero JSON is kept for the
                    // partner.
                    if (thirtyDaysData.Value == string.Empty)
                    {
                        var jsonValue = JsonConvert.SerializeObject(new
                        {
                            TimeSeries = timeSeries,
                            AffectedDevices = affectedDevices,
                            DeviceSeenCount = affectedDevices
                        });
                        thirtyDaysData.Value = jsonValue;
                        settingValues.DashboardLastThirtyDays = UpdateAllForUser(thirtyDaysData, timeSeries, _dbContext, partner.User);
                        if (settingValues.DashboardLastThirtyDays == string.Empty)
                            settingValues.DashboardLastThirtyDays = jsonValue;
                    }

                    if (thirtyDaysData == null)
                        return;

                    // This return leaves the whole method, so partners after this one are not
                    // processed on this run.
                    var model = JsonConvert.DeserializeObject<ThreatLogByDay>(thirtyDaysData.Value);
                    if (model == null)
                        return;

                    today = model.CreationDateTime.Max(x => x.Date);
                    var creationDateTime = today.Date;
                    // Same rollover rules as the global series: shift when the last stored day is
                    // yesterday, rebuild and save when the gap is longer.
                    if (dayDateTime.Date > creationDateTime)
                    {
                        today = dayDateTime.AddDays(-1);
                        if (today.Date != creationDateTime.Date)
                        {
                            settingValues.DashboardLastThirtyDays = UpdateAllForUser(thirtyDaysData, timeSeries, _dbContext, partner.User);
                            // The rebuilt value is saved for this partner and the loop moves on to
                            // the next partner.
                            partner.Value = JsonConvert.SerializeObject(settingValues);
                            _dbContext.SaveChanges();
                            continue;
                        }

                        model.AffectedDeviceCount.RemoveAt(0);
                        model.AffectedDeviceCount.Add(0);
                        model.ReportCount.RemoveAt(0);
                        model.ReportCount.Add(0);
                    }

                    // PermittedGroups were loaded with the partner, so this needs no further
                    // database call.
                    var partnerPermittedGroupIds = partner.User.PermittedGroups.Select(x => x.GroupId).ToList();
                    if (partnerPermittedGroupIds.Any())
                    {
                        // The device query is not run here. Its use inside Contains below makes it
                        // part of each log query.
                        var devices = _dbContext.Devices.AsNoTracking()
                            .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_dbContext, partnerPermittedGroupIds, partner.User?.Culture))
                            .Select(x => x.Id);

                        // An entry counts when its agent's device belongs to a permitted group or
                        // is among the devices matched by the helper expression, and it must fall
                        // on the current day.
                        var dataForFileLog = _dbContext.FileScanLogEntries
                            .Select(x => new { x.DetectedAt.Date, x.Agent })
                            .Where(x => dayDateTime.Date == x.Date && (partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId)))
                            .AsEnumerable()
                            .GroupBy(x => x.Date)
                            .Select(x => new
                            {
                                Date = x.Key,
                                AffectedDevice = x.GroupBy(c => c.Agent.DeviceId).Select(c => c.Key).Count(),
                                ReportCountFromDevices = x.Select(c => c.Agent.DeviceId).Count()
                            }).FirstOrDefault();

                        var dataForUrlLog = _dbContext.UrlScanLogEntries
                            .Select(x => new { x.DetectedAt, x.Agent })
                            .Where(x => dayDateTime.Date == x.DetectedAt.Date && (partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value) || devices.Contains(x.Agent.DeviceId)))
                            .AsEnumerable()
                            .GroupBy(x => x.DetectedAt.Date)
                            .Select(x => new
                            {
                                Date = x.Key,
                                AffectedDevice = x.GroupBy(c => c.Agent.DeviceId).Select(c => c.Key).Count(),
                                ReportCountFromDevices = x.Select(c => c.Agent.DeviceId).Count()
                            }).FirstOrDefault();

                        var affectedDeviceCount = model.AffectedDeviceCount.ToArray();
                        var reportCount = model.ReportCount.ToArray();
                        var affectedDevicesToday = (dataForFileLog?.AffectedDevice ?? 0) + (dataForUrlLog?.AffectedDevice ?? 0);
                        var reportCountToday = (dataForFileLog?.ReportCountFromDevices ?? 0) + (dataForUrlLog?.ReportCountFromDevices ?? 0);

                        if (!affectedDeviceCount[29].Equals(affectedDevicesToday))
                        {
                            affectedDeviceCount[29] = affectedDevicesToday;
                        }

                        if (!reportCount[29].Equals(reportCountToday))
                        {
                            reportCount[29] = reportCountToday;
                        }

                        // The shifted or current counts, with today's slot overwritten, are
                        // serialized and copied back into the partner's setting object.
                        SetDashboardData(thirtyDaysData, affectedDeviceCount, reportCount, timeSeries);
                        settingValues.DashboardLastThirtyDays = thirtyDaysData.Value;
                    }
                    else
                        settingValues.DashboardLastThirtyDays = JsonConvert.SerializeObject(new
                        {
                            TimeSeries = timeSeries,
                            AffectedDevices = affectedDevices,
                            DeviceSeenCount = affectedDevices
                        });

                    // A partner without permitted groups gets an all-zero series over the current
                    // 30 days. Either way the partner JSON is re-serialized and saved through the
                    // tracked entity.
                    partner.Value = JsonConvert.SerializeObject(settingValues);
                    _dbContext.SaveChanges();
                }
            }
        }
        catch (Exception ex)
        {
            weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.Turkish);
        }
    }

    /// <summary>
    /// Recomputes stale or zero slots of a partner series and returns the new JSON without saving;
    /// callers store it in the partner setting. An empty input comes back unchanged. An empty
    /// string is returned when the partner has no groups or no devices, and in that case Value is
    /// left as it was.
    /// </summary>
    public static string UpdateAllForUser(Setting dashboardLastThirtyDays, DateTime[] timeSeries, ValvarelDbContext dbContext, User user)
    {
        if (dashboardLastThirtyDays.Value != string.Empty)
        {
            var model = JsonConvert.DeserializeObject<ThreatLogByDay>(dashboardLastThirtyDays.Value);
            var affectedDevices = model.AffectedDeviceCount;
            var reportCounts = model.ReportCount;
            var singleTimeSerie = model.CreationDateTime;
            // The stored dates are indexed against the 30-entry timeSeries, so they must number 30
            // or fewer, and both count lists must be at least as long as the dates.
            for (var indexOfDate = 0; indexOfDate < singleTimeSerie.Count; indexOfDate++)
            {
                // A slot is recomputed when its date is older than expected or when either count
                // is zero; the last three clauses together cover every case with at least one
                // zero. A slot holding 3 and 7 with a current date is kept, while 0 and 5 is
                // recomputed.
                if (timeSeries[indexOfDate] > singleTimeSerie[indexOfDate] ||
                    affectedDevices[indexOfDate] != 0 && reportCounts[indexOfDate] == 0 ||
                    affectedDevices[indexOfDate] == 0 && reportCounts[indexOfDate] != 0 ||
                    affectedDevices[indexOfDate] == 0 && reportCounts[indexOfDate] == 0)
                {
                    singleTimeSerie[indexOfDate] = timeSeries[indexOfDate];

                    // This check sits inside the loop, so an empty result happens only once some
                    // slot needs a refresh, and by then earlier slots may already have been
                    // changed in the model.
                    var partnerPermittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    if (!partnerPermittedGroupIds.Any())
                    {
                        return string.Empty;
                    }

                    var devices = dbContext.Devices.AsNoTracking()
                            .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(dbContext, partnerPermittedGroupIds, user?.Culture))
                            .Select(x => x.Id);
                    // Calling Any runs the device query. A partner whose groups match no devices
                    // gets the empty result.
                    if (!devices.Any())
                    {
                        return string.Empty;
                    }

                    // All URL entries in the partner's scope are loaded with their agent and
                    // device for each refreshed slot. The date is then filtered in memory.
                    var urlScanLogEntries = dbContext.UrlScanLogEntries
                            .Include(x => x.Agent)
                            .ThenInclude(x => x.Device)
                            .Where(x => partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value)
                            || devices.Contains(x.Agent.DeviceId)).ToList();

                    // Because of the single-date filter there is at most one group. Affected
                    // devices are distinct DeviceIds and the report count is the number of
                    // entries.
                    var urlDataForDay = urlScanLogEntries
                        .Where(x => singleTimeSerie[indexOfDate].Date == x.DetectedAt.Date)
                        .AsEnumerable()
                        .GroupBy(x => x.DetectedAt.Date)
                        .OrderBy(g => g.Key)
                        .Select(x => new TemporaryDashboardData
                        {
                            AffectedDeviceCount = x.GroupBy(d => d.Agent.DeviceId).Count(),
                            ReportCount = x.Count()
                        }).FirstOrDefault();

                    var fileScanLogEntries = dbContext.FileScanLogEntries
                            .Include(x => x.Agent)
                            .ThenInclude(x => x.Device)
                            .Where(x => partnerPermittedGroupIds.Contains(x.Agent.Device.GroupId.Value)
                            || devices.Contains(x.Agent.DeviceId)).ToList();

                    var fileDataForDay = fileScanLogEntries
                    .Where(x => singleTimeSerie[indexOfDate].Date == x.DetectedAt.Date)
                        .AsEnumerable()
                        .GroupBy(x => x.DetectedAt.Date)
                        .OrderBy(g => g.Key)
                        .Select(x => new TemporaryDashboardData
                        {
                            AffectedDeviceCount = x.GroupBy(d => d.Agent.DeviceId).Count(),
                            ReportCount = x.Count()
                        }).FirstOrDefault();

                    // URL and file counts are summed into the slot, as in the daily update.
                    affectedDevices[indexOfDate] = urlDataForDay?.AffectedDeviceCount ?? 0;
                    affectedDevices[indexOfDate] += fileDataForDay?.AffectedDeviceCount ?? 0;
                    reportCounts[indexOfDate] = urlDataForDay?.ReportCount ?? 0;
                    reportCounts[indexOfDate] += fileDataForDay?.ReportCount ?? 0;
                }
            }
            // Writes the refreshed series, including the corrected dates, into the Setting's
            // Value.
            SetDashboardData(dashboardLastThirtyDays, affectedDevices.ToArray(), reportCounts.ToArray(), singleTimeSerie.ToArray());

        }
        return dashboardLastThirtyDays.Value;
    }
    /// <summary>
    /// Global counterpart of UpdateAllForUser without the group scope. It does nothing when the
    /// setting is null, and unlike the per-user version it saves its own result.
    /// </summary>
    public static void UpdateAll(Setting dashboardLastThirtyDays, DateTime[] timeSeries, ValvarelDbContext dbContext)
    {
        if (dashboardLastThirtyDays != null)
        {
            var model = JsonConvert.DeserializeObject<ThreatLogByDay>(dashboardLastThirtyDays.Value);
            var affectedDevices = model.AffectedDeviceCount;
            var reportCounts = model.ReportCount;
            var singleTimeSerie = model.CreationDateTime;
            for (var indexOfDate = 0; indexOfDate < singleTimeSerie.Count; indexOfDate++)
            {
                if (timeSeries[indexOfDate] > singleTimeSerie[indexOfDate] ||
                    affectedDevices[indexOfDate] != 0 && reportCounts[indexOfDate] == 0 ||
                    affectedDevices[indexOfDate] == 0 && reportCounts[indexOfDate] != 0 ||
                    affectedDevices[indexOfDate] == 0 && reportCounts[indexOfDate] == 0)
                {
                    singleTimeSerie[indexOfDate] = timeSeries[indexOfDate];

                    // The Where clause comes before AsEnumerable, so the date filter runs in the
                    // database. FirstOrDefault runs the query within this iteration, which makes
                    // the captured index the current one.
                    var urlDataForDay = dbContext.UrlScanLogEntries.Include(x => x.Agent)
                        .Where(x => singleTimeSerie[indexOfDate].Date == x.DetectedAt.Date)
                        .AsEnumerable()
                        .GroupBy(x => x.DetectedAt.Date)
                        .OrderBy(g => g.Key)
                        .Select(x => new TemporaryDashboardData
                        {
                            AffectedDeviceCount = x.GroupBy(d => d.Agent.DeviceId).Count(),
                            ReportCount = x.Count()
                        }).FirstOrDefault();

                    // Same per-day count over file scan entries. The agent is included so DeviceId
                    // is available for grouping in memory.
                    var fileDataForDay = dbContext.FileScanLogEntries.Include(x => x.Agent).Where(x => singleTimeSerie[indexOfDate].Date == x.DetectedAt.Date)
                        .AsEnumerable()
                        .GroupBy(x => x.DetectedAt.Date)
                        .OrderBy(g => g.Key)
                        .Select(x => new TemporaryDashboardData
                        {
                            AffectedDeviceCount = x.GroupBy(d => d.Agent.DeviceId).Count(),
                            ReportCount = x.Count()
                        }).FirstOrDefault();

                    affectedDevices[indexOfDate] = urlDataForDay?.AffectedDeviceCount ?? 0;
                    affectedDevices[indexOfDate] += fileDataForDay?.AffectedDeviceCount ?? 0;
                    reportCounts[indexOfDate] = urlDataForDay?.ReportCount ?? 0;
                    reportCounts[indexOfDate] += fileDataForDay?.ReportCount ?? 0;
                }
            }
            SetDashboardData(dashboardLastThirtyDays, affectedDevices.ToArray(), reportCounts.ToArray(), singleTimeSerie.ToArray());
            // Marks the row as updated and saves it, which is why CheckSaveTimeForAll returns
            // straight after calling this.
            dbContext.Settings.Update(dashboardLastThirtyDays);
            dbContext.SaveChanges();
        }
    }

    /// <summary>
    /// Serializes the series into Value as TimeSeries, AffectedDevices and DeviceSeenCount. These
    /// are the same names the callers use when seeding a zero series, so every stored value has one
    /// shape.
    /// </summary>
    private static void SetDashboardData(Setting dashboardLastThirtyDays, int[] affectedDevices, int[] reportCounts, DateTime[] timeSerie)
    {
        var datasets = new object[]
        {
            new
            {
                Label = "DeviceCount",
                Value = affectedDevices,
            },
            new
            {
                Label = "SeenCount",
                Value = reportCounts,
            }
        };

        var dashboard = new
        {
            Labels = new
            {
                Key = "Time",
                Value = "date",
                Values = timeSerie
            },
            Datasets = datasets
        };

        dashboardLastThirtyDays.Value = JsonConvert.SerializeObject(new
        {
            TimeSeries = dashboard.Labels.Values,
            AffectedDevices = affectedDevices,
            DeviceSeenCount = reportCounts
        });
    }
}
