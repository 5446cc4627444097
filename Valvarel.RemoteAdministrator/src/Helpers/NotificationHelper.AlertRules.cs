/*
 * Runs one pass of alert evaluation. It reads the active notification settings, leaving out those
 * whose Type converts to 1, 2 or 15. For each setting it walks the subscribed user notifications
 * and tests the setting's rule against the database or against the host's CPU and memory counters.
 * For users with the User role, rule queries are limited to their permitted users and groups;
 * other roles are tested against all data. When a rule fires, non-admin users are also filtered by
 * write permission, failed-task ownership and group overlap before SendNotificationAsync delivers
 * to them and the shared context is saved. After all subscribers of a setting, SendEmailAndSyslog
 * runs once if the rule fired for any of them.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;

namespace Valvarel.RemoteAdministrator.Helpers;

public partial class NotificationHelper
{
    /// <summary>
    /// Takes no arguments and returns nothing to its caller. The results of a pass show up only as
    /// notifications sent and changes saved. Every exception outside the per-user save is caught at
    /// the bottom, which ends the pass early.
    /// </summary>
    public static async Task NotificationService()
    {
        // With no connection string there is nothing to query, so the pass returns at once without
        // building a context or reading any setting.
        if (string.IsNullOrEmpty(_connectionString))
            return;

        try
        {
            // Options are built fresh on each call from the stored connection string through
            // UseCustomContextOptionBuilder, and the context gets null as its second constructor
            // argument.
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            // One context serves the whole pass: the rule queries, SendNotificationAsync,
            // SendEmailAndSyslog and SaveChangesAsync all use it. await using disposes it when the
            // method exits, including after a caught exception.
            await using var context = new ValvarelDbContext(optionsBuilder.Options, null);

            // The query is deferred and untracked. It keeps only active settings and drops those
            // whose Type converts to 1, 2 or 15, so neither switch below ever sees those types.
            var notificationSettings = context
                .NotificationSettings
                .AsNoTracking()
                .Where(x =>
                    x.IsActive && (int)x.Type != 1 && (int)x.Type != 2 && (int)x.Type != 15);

            // Any runs a separate existence query; when no setting qualifies, the pass ends with
            // nothing sent.
            if (notificationSettings.Any())
            {
                var settingsHelper = new SettingsHelper();
                // These two results are declared outside the rule loop. The group result is reset
                // for each user; the task result is never reset, so a rule or user that does not
                // fire keeps the value left by an earlier rule or user, and the task check further
                // down reads that carried value.
                IQueryable<Guid> groupIdsPermittedTasksBelongTo = null;
                IQueryable<Guid> faultyTaskUserIds = null;
                // CPU and memory usage also live across rules and users, so every notification in
                // this pass is sent with the last measured usage, which is 0 until a
                // SourceLimitWarning rule has run.
                var cpuUsage = 0;
                var memoryUsage = 0;
                // Each setting is one rule. All users subscribed to it are evaluated before the
                // next setting starts, and the rule queries are re-run for each user rather than
                // shared between users.
                foreach (var notificationSetting in notificationSettings)
                {
                    // Subscriptions are matched by NotificationSettingId. A setting with no
                    // subscribers does no per-user work, and because sendEmailAndSyslog then stays
                    // false, it makes no SendEmailAndSyslog call either.
                    var userNotifications = context
                        .UserNotifications
                        .AsNoTracking()
                        .Where(x => x.NotificationSettingId == notificationSetting.Id);

                    // Set once per setting, this turns true as soon as the rule fires for any one
                    // subscriber, even one later skipped by the permission filters. It triggers
                    // the single SendEmailAndSyslog call after the user loop.
                    var sendEmailAndSyslog = false;
                    // A continue in the filters below moves straight on to the next subscription
                    // in this loop.
                    foreach (var userNotification in userNotifications)
                    {
                        // PermittedGroups is loaded here because the group match near the end
                        // reads it from this entity. The permitted lists in the User branch are
                        // queried separately from the PermittedUsers and PermittedGroups sets.
                        var user = await context
                            .Users
                            .Include(x => x.PermittedGroups)
                            .FirstOrDefaultAsync(x => x.Id == userNotification.UserId);

                        // sendEmail decides delivery for this user only and starts false; each
                        // case sets it only when its threshold is met.
                        var sendEmail = false;
                        groupIdsPermittedTasksBelongTo = null;

                        //Check if the user is a supervisor, it must also check for permitted users and groups.
                        List<Guid?> permittedUserIds;
                        List<Guid?> permittedGroupIds;
                        // Accounts with the User role get every rule scoped to their permitted
                        // users and groups. All other roles take the else branch, whose queries
                        // cover every device, scan entry and task.
                        if (user!.Role == UserRole.User)
                        {
                            // These lists are materialised so the Contains calls below can be sent
                            // to the database as list filters. An empty list makes every scoped
                            // query match nothing.
                            permittedUserIds = context
                                .PermittedUsers
                                .Where(x => x.UserId == user.Id)
                                .Select(x => x.PermittedUserId)
                                .ToList();

                            // GroupId is cast to Guid?, which gives this list the same element
                            // type as permittedUserIds.
                            permittedGroupIds = context
                                .PermittedGroups
                                .Where(x => x.UserId == user.Id)
                                .Select(x => (Guid?)x.GroupId)
                                .ToList();

                            // Each case either leaves sendEmail false or sets it true. Most device
                            // and scan rules also store a query of the group ids involved, which
                            // the group match further down reads. A type without a case leaves
                            // sendEmail false.
                            switch (notificationSetting.Type)
                            {
                                // Tests the share of the user's devices that have an agent needing
                                // an update against a percentage threshold.
                                case NotificationType.OutdatedDatabaseWarning:
                                {
                                    // The denominator is the number of devices in the user's
                                    // permitted groups, counted with one query.
                                    var totalCount =
                                        await context
                                            .Devices
                                            .Include(x => x.Agents)
                                            .Include(x => x.Group)
                                            .Where(x => permittedGroupIds.Contains((Guid)x.GroupId))
                                            .CountAsync();

                                    // This query is still deferred. It yields the group id of each
                                    // permitted device that has an agent in UpdateNeeded state,
                                    // one entry per device, with a null group mapped to
                                    // Guid.Empty.
                                    var offlineLaptopCount = context.Devices
                                        .Include(x => x.Agents)
                                        .Include(x => x.Group)
                                        .Where(x => permittedGroupIds.Contains((Guid)x.GroupId)
                                                    && x.Agents.Any(a => a.State == AgentState.UpdateNeeded))
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);

                                    // Guards the division below; a user with no permitted devices
                                    // gets no alert from this rule.
                                    if (totalCount <= 0)
                                    {
                                        break;
                                    }

                                    // The threshold is read from the setting's JSON for each user.
                                    // The deserialised object or its PercentageRatio may be null.
                                    var notificationPercentageRatio =
                                        JsonConvert.DeserializeObject<NotificationPercentageRatio>(
                                            notificationSetting.PercentageRatioArguments);
                                    // Integer percentage, truncated: 3 matching devices out of 8
                                    // gives 300 / 8 = 37, so a ratio of 37 fires while 38 does
                                    // not.
                                    var percentage = offlineLaptopCount.Count() * 100 / totalCount;

                                    // If the deserialised object or its ratio is null, the lifted
                                    // comparison with null is false, so no alert is sent.
                                    if (percentage >= notificationPercentageRatio?.PercentageRatio)
                                    {
                                        sendEmail = true;
                                        // The query itself is stored, not its results, so it runs
                                        // again when the group match reads it.
                                        groupIdsPermittedTasksBelongTo = offlineLaptopCount;
                                    }

                                    break;
                                }
                                case NotificationType.FailedServerTaskAlert:
                                {
                                    // Only failures created within the last two days, measured in
                                    // UTC, count toward this alert.
                                    var dateTime = DateTime.UtcNow.AddDays(-2);

                                    // Failed tasks created by the user's permitted users are
                                    // grouped by task type and creator, so each group holds one
                                    // creator's failures of one type.
                                    var serverTaskTypeUserId = context
                                        .ServerTasks
                                        .AsNoTracking()
                                        .Where(x => permittedUserIds.Contains((Guid)x.CreatedByUserId)
                                                    && x.Status == ServerTaskStatus.Failed
                                                    && x.CreationTime > dateTime)
                                        .GroupBy(x => new { Type = x.Type, CreatedByUserId = x.CreatedByUserId });

                                    // A group qualifies only with at least two failures. A creator
                                    // with two failed tasks of the same type qualifies; a creator
                                    // with one failure each of two types does not.
                                    var displayTaskAnyTypeFaulty = serverTaskTypeUserId
                                        .Where(s => s.Count() > 1)
                                        .Select(s => s.Key);

                                    // AnyAsync runs the grouped query once as an existence check;
                                    // with no qualifying group the rule does not fire.
                                    if (await displayTaskAnyTypeFaulty.AnyAsync() == false)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    // These are the distinct creators of the qualifying groups.
                                    // The non-admin filter below delivers this alert only to a
                                    // user whose own Id appears here.
                                    faultyTaskUserIds = displayTaskAnyTypeFaulty
                                        .Select(s => (Guid)s.CreatedByUserId)
                                        .Distinct();

                                    break;
                                }
                                // Tests the share of devices not seen within the configured number
                                // of days against a percentage threshold.
                                case NotificationType.OfflineDeviceAlert:
                                {
                                    // The look-back is the setting's Day value in days before now,
                                    // in UTC. A device counts as offline when its LastSeenTime is
                                    // older than this.
                                    var dateTime = DateTime.UtcNow.AddDays(-(notificationSetting.Day));

                                    // Devices are reached through Agents, so only devices with at
                                    // least one agent are counted. Distinct stops a device with
                                    // several agents from being counted more than once.
                                    var devices = context.Agents
                                        .Include(x => x.Device)
                                        .Include(x => x.Device!.Group)
                                        .Select(x => x.Device)
                                        .Where(x => permittedGroupIds.Contains((Guid)x.GroupId))
                                        .Distinct()
                                        .AsNoTracking();

                                    // The total is counted before the offline filter and is the
                                    // denominator for the percentage.
                                    var totalCount = await devices.CountAsync();

                                    // Group ids of the offline subset, one per device, with a null
                                    // group mapped to Guid.Empty.
                                    var query = devices
                                        .Where(x => x.LastSeenTime < dateTime)
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);

                                    if (totalCount <= 0)
                                    {
                                        break;
                                    }

                                    var notificationPercentageRatio =
                                        JsonConvert.DeserializeObject<NotificationPercentageRatio>(
                                            notificationSetting.PercentageRatioArguments);

                                    // Example: 10 devices with 3 unseen since the cutoff gives 3 *
                                    // 100 / 10 = 30, which fires for any ratio of 30 or less.
                                    var percentage = query.Count() * 100 / totalCount;

                                    if (percentage >= notificationPercentageRatio?.PercentageRatio)
                                    {
                                        sendEmail = true;
                                        groupIdsPermittedTasksBelongTo = query;
                                    }

                                    break;
                                }
                                // Counts recent URL scan and file scan entries together against
                                // NumberOfEvents.
                                case NotificationType.MaliciousAttackAlert:
                                {
                                    // The window is the setting's Minutes value back from now, in
                                    // UTC; only log entries modified after that instant count.
                                    var dateTime = DateTime.UtcNow.AddMinutes(-notificationSetting.Minutes);

                                    // URL scan entries from devices in the user's permitted
                                    // groups, one group id per entry. Entries on devices without a
                                    // group are filtered out before the cast.
                                    var safeBrowsingSite = context
                                        .UrlScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => x.Agent.Device!.GroupId != null
                                                    && permittedGroupIds.Contains((Guid)x.Agent.Device!.GroupId)
                                                    && x.ModificationTime > dateTime)
                                        .Select(x => (Guid)x.Agent.Device!.GroupId);

                                    // File scan entries are filtered the same way, so both sources
                                    // share one window and one group scope.
                                    var exceptionsSafeBrowsingSite = context
                                        .FileScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => x.Agent.Device!.GroupId != null
                                                    && permittedGroupIds.Contains((Guid)x.Agent.Device!.GroupId)
                                                    && x.ModificationTime > dateTime)
                                        ?.Select(x => (Guid)x.Agent.Device!.GroupId);

                                    // Sums both sources. Each Count call runs its own database
                                    // query, and a source with zero entries adds nothing.
                                    var totalCount = 0;
                                    if (safeBrowsingSite.Count() != 0)
                                    {
                                        totalCount += safeBrowsingSite.Count();
                                    }

                                    if (exceptionsSafeBrowsingSite.Count() != 0)
                                    {
                                        totalCount += exceptionsSafeBrowsingSite.Count();
                                    }

                                    // Fires only when the combined count exceeds NumberOfEvents.
                                    // With NumberOfEvents 5, 3 URL entries plus 2 file entries (5)
                                    // do not fire, while 3 plus 3 (6) do.
                                    if (totalCount <= notificationSetting.NumberOfEvents)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    if (exceptionsSafeBrowsingSite != null)
                                    {
                                        // The two group id sequences are concatenated and then
                                        // made distinct, so the group match sees each group from
                                        // either source once.
                                        safeBrowsingSite = safeBrowsingSite.Concat(exceptionsSafeBrowsingSite);
                                    }

                                    groupIdsPermittedTasksBelongTo = safeBrowsingSite.Distinct();

                                    break;
                                }
                                case NotificationType.FirewallAttackAlert:
                                {
                                    var dateTime = DateTime.UtcNow.AddMinutes(-notificationSetting.Minutes);

                                    // Only URL scan entries count for this rule, within the same
                                    // minute window and permitted groups, with a null group mapped
                                    // to Guid.Empty.
                                    var unSafeBrowsingSite = context
                                        .UrlScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => permittedGroupIds.Contains((Guid)x.Agent.Device!.GroupId) &&
                                                    x.ModificationTime > dateTime)
                                        ?.Select(x =>
                                            x.Agent.Device!.GroupId == null
                                                ? Guid.Empty
                                                : (Guid)x.Agent.Device.GroupId
                                        );

                                    // Fires only when the count is strictly greater than
                                    // NumberOfEvents; with NumberOfEvents 0, a single entry is
                                    // enough.
                                    if (unSafeBrowsingSite.Count() <= notificationSetting.NumberOfEvents)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = unSafeBrowsingSite;
                                    break;
                                }
                                case NotificationType.MaliciousFileAttackAlert:
                                {
                                    // The same windowed count as the firewall rule, but over file
                                    // scan entries instead of URL scan entries.
                                    var dateTime = DateTime.UtcNow.AddMinutes(-notificationSetting.Minutes);

                                    var malwareProgram = context
                                        .FileScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => permittedGroupIds.Contains((Guid)x.Agent.Device!.GroupId) &&
                                                    x.ModificationTime > dateTime)
                                        ?.Select(x => x.Agent.Device!.GroupId == null
                                            ? Guid.Empty
                                            : (Guid)x.Agent.Device.GroupId);

                                    if (malwareProgram.Count() <=
                                        notificationSetting.NumberOfEvents)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = malwareProgram;
                                    break;
                                }
                                case NotificationType.CurrentInstallerAlert:
                                {
                                    // The installer check does not depend on the user. Both role
                                    // branches run this same query and loop, so every subscriber
                                    // gets the same result.
                                    var installers =
                                        context.Installers.AsNoTracking().Where(x => x.Version != null);

                                    // With no installer that has a Version, the rule does not
                                    // fire.
                                    if (installers == null || !installers.Any())
                                    {
                                        break;
                                    }

                                    bool isUpdate = false;
                                    // Checks installers one at a time and stops after the first
                                    // one for which IsUpdateExist returns true, so the result is
                                    // true if any checked installer has an update.
                                    foreach (var installer in installers)
                                    {
                                        if (isUpdate)
                                        {
                                            break;
                                        }

                                        // Each entity is mapped to InstallerDto through AutoMapper
                                        // before the check, and IsUpdateExist gets null as its
                                        // second argument.
                                        var installerDto = _mapper.Map<InstallerDto>(installer);
                                        isUpdate = InstallerUpdateChecker.IsUpdateExist(installerDto, null);
                                    }

                                    // No group query is stored for this rule, so
                                    // groupIdsPermittedTasksBelongTo stays null from the per-user
                                    // reset.
                                    sendEmail = isUpdate;
                                    break;
                                }
                                case NotificationType.NewDeviceAlert:
                                {
                                    // The cutoff comes from GeneralVariables.GetTenMinutesAgo. A
                                    // device is new when its earliest agent, ordered by
                                    // CreationTime, was created after that cutoff.
                                    var dateTime = GeneralVariables.GetTenMinutesAgo();

                                    // One group id per new device in the user's permitted groups,
                                    // so the count below is a count of new devices.
                                    var query = context.Devices
                                        .Include(x => x.Agents)
                                        .AsNoTracking()
                                        .Where(x => permittedGroupIds.Contains((Guid)x.GroupId)
                                                    && x.Agents != null
                                                    && x.Agents.OrderBy(y => y.CreationTime).FirstOrDefault()!.CreationTime > dateTime)
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);

                                    // A single new device fires the alert; this rule has no
                                    // NumberOfEvents threshold.
                                    if (query.Count() == 0)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = query;
                                    break;
                                }
                                case NotificationType.ProtectionDisabledWarning:
                                {
                                    // Devices in the permitted groups with at least one agent in
                                    // Suspended state; one Suspended agent is enough for the
                                    // device to match.
                                    var query = context.Devices
                                        .Where(x => permittedGroupIds.Contains((Guid)x.GroupId)
                                                    && x.Agents.Any()
                                                    && x.Agents.Any(a => a.State == AgentState.Suspended));

                                    if (query == null || !query.Any())
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    // The group projection is built only after the rule fires. It
                                    // uses the same device filter and maps a null group to
                                    // Guid.Empty.
                                    groupIdsPermittedTasksBelongTo = query
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);
                                    break;
                                }
                                case NotificationType.SourceLimitWarning:
                                {
                                    // Each sampled CPU value is rounded up, summed and divided by
                                    // 30 with integer division. Samples 10.2 and 20.5 become 11
                                    // and 21, which sum to 32, and 32 / 30 gives 1.
                                    cpuUsage = SystemInfo.GlobalCpuUsageCounter().GetValues()
                                        .Select(x => (int)Math.Ceiling(x))
                                        .ToArray()
                                        .Aggregate(0, (acc, x) => acc + x) / 30;

                                    // Memory usage is reduced the same way from its own counter.
                                    memoryUsage = SystemInfo.GlobalMemoryUsageCounter().GetValues()
                                        .Select(x => (int)Math.Ceiling(x))
                                        .ToArray()
                                        .Aggregate(0, (acc, x) => acc + x) / 30;

                                    var notificationPercentageRatio =
                                        JsonConvert.DeserializeObject<NotificationPercentageRatio>(
                                            notificationSetting.PercentageRatioArguments);

                                    // Either measure reaching the ratio is enough to fire, and a
                                    // null ratio makes both comparisons false. The result is the
                                    // same for every user, and no group query is stored.
                                    if (cpuUsage >= notificationPercentageRatio?.PercentageRatio
                                        || memoryUsage >= notificationPercentageRatio?.PercentageRatio)
                                    {
                                        sendEmail = true;
                                    }

                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Unscoped counterpart of the cases above: the same types and
                            // thresholds, but the queries run over all devices, scan entries and
                            // tasks regardless of permitted users or groups.
                            switch (notificationSetting.Type)
                            {
                                case NotificationType.OutdatedDatabaseWarning:
                                {
                                    // Here the denominator is all devices, with or without agents,
                                    // unlike the offline case, which reaches devices through
                                    // Agents.
                                    var devices = context.Devices
                                        .Include(x => x.Agents)
                                        .Include(x => x.Group)
                                        .AsNoTracking();

                                    var offlineLaptopCount = devices
                                        .Where(x => x.Agents.Any(a => a.State == AgentState.UpdateNeeded))
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);

                                    var totalCount = await devices.CountAsync();

                                    if (totalCount <= 0)
                                    {
                                        break;
                                    }

                                    // The same truncating percentage as the scoped case; for
                                    // example, 1 of 3 devices gives 33.
                                    var percentage = offlineLaptopCount.Count() * 100 / totalCount;
                                    var notificationPercentageRatio =
                                        JsonConvert.DeserializeObject<NotificationPercentageRatio>(
                                            notificationSetting.PercentageRatioArguments);

                                    if (percentage >= notificationPercentageRatio?.PercentageRatio)
                                    {
                                        sendEmail = true;
                                        groupIdsPermittedTasksBelongTo = offlineLaptopCount;
                                    }

                                    break;
                                }
                                case NotificationType.FailedServerTaskAlert:
                                {
                                    var dateTime = DateTime.UtcNow.AddDays(-2);

                                    // Failed tasks from every creator in the two-day window are
                                    // grouped by type and creator. A group still needs at least
                                    // two failures to qualify.
                                    var serverTaskTypeUserId = context
                                        .ServerTasks
                                        .AsNoTracking()
                                        .Where(x => x.Status == ServerTaskStatus.Failed
                                                    && x.CreationTime > dateTime)
                                        .GroupBy(x => new { Type = x.Type, CreatedByUserId = x.CreatedByUserId });

                                    var displayTaskAnyTypeFaulty = serverTaskTypeUserId
                                        .Where(s => s.Count() > 1)
                                        .Select(s => s.Key);

                                    if (await displayTaskAnyTypeFaulty.AnyAsync() == false)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    faultyTaskUserIds = displayTaskAnyTypeFaulty
                                        .Select(s => (Guid)s.CreatedByUserId)
                                        .Distinct();

                                    break;
                                }
                                case NotificationType.OfflineDeviceAlert:
                                {
                                    var dateTime = DateTime.UtcNow.AddDays(-(notificationSetting.Day));

                                    // Devices with at least one agent across all groups,
                                    // deduplicated as in the scoped case.
                                    var devices = context.Agents
                                        .Include(x => x.Device)
                                        .Include(x => x.Device!.Group)
                                        .Select(x => x.Device)
                                        .Distinct()
                                        .AsNoTracking();

                                    var totalCount = await devices.CountAsync();

                                    var query = devices
                                        .Where(x => x.LastSeenTime < dateTime)
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);

                                    if (totalCount <= 0)
                                    {
                                        break;
                                    }

                                    var percentage = query.Count() * 100 / totalCount;
                                    var notificationPercentageRatio =
                                        JsonConvert.DeserializeObject<NotificationPercentageRatio>(
                                            notificationSetting.PercentageRatioArguments);

                                    if (percentage >= notificationPercentageRatio?.PercentageRatio)
                                    {
                                        sendEmail = true;
                                        groupIdsPermittedTasksBelongTo = query;
                                    }

                                    break;
                                }
                                case NotificationType.MaliciousAttackAlert:
                                {
                                    var dateTime = DateTime.UtcNow.AddMinutes(-notificationSetting.Minutes);

                                    // Unlike the scoped case, entries from devices without a group
                                    // are kept here and map to Guid.Empty instead of being
                                    // filtered out.
                                    var safeBrowsingSite = context
                                        .UrlScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => x.ModificationTime > dateTime)
                                        .Select(x => x.Agent.Device!.GroupId == null
                                            ? Guid.Empty
                                            : (Guid)x.Agent.Device.GroupId);

                                    var exceptionsSafeBrowsingSite = context
                                        .FileScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => x.ModificationTime > dateTime)
                                        ?.Select(x => x.Agent.Device!.GroupId == null
                                            ? Guid.Empty
                                            : (Guid)x.Agent.Device.GroupId);

                                    var totalCount = 0;
                                    if (safeBrowsingSite.Count() != 0)
                                    {
                                        totalCount += safeBrowsingSite.Count();
                                    }

                                    if (exceptionsSafeBrowsingSite.Count() != 0)
                                    {
                                        totalCount += exceptionsSafeBrowsingSite.Count();
                                    }

                                    // The combined unscoped count must exceed NumberOfEvents,
                                    // exactly as in the scoped case.
                                    if (totalCount <= notificationSetting.NumberOfEvents)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    if (exceptionsSafeBrowsingSite != null)
                                    {
                                        safeBrowsingSite = safeBrowsingSite.Concat(exceptionsSafeBrowsingSite);
                                    }

                                    groupIdsPermittedTasksBelongTo = safeBrowsingSite.Distinct();

                                    break;
                                }
                                case NotificationType.FirewallAttackAlert:
                                {
                                    var dateTime = DateTime.UtcNow.AddMinutes(-notificationSetting.Minutes);

                                    var unSafeBrowsingSite = context
                                        .UrlScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => x.ModificationTime > dateTime)
                                        ?.Select(x =>
                                            x.Agent.Device!.GroupId == null
                                                ? Guid.Empty
                                                : (Guid)x.Agent.Device.GroupId
                                        );

                                    // Counts all URL scan entries in the window and compares them
                                    // strictly against NumberOfEvents.
                                    if (unSafeBrowsingSite.Count() <= notificationSetting.NumberOfEvents)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = unSafeBrowsingSite;
                                    break;
                                }
                                case NotificationType.MaliciousFileAttackAlert:
                                {
                                    var dateTime = DateTime.UtcNow.AddMinutes(-notificationSetting.Minutes);

                                    var malwareProgram = context
                                        .FileScanLogEntries
                                        .Include(x => x.Agent)
                                        .ThenInclude(x => x.Device)
                                        .AsNoTracking()
                                        .Where(x => x.ModificationTime > dateTime)
                                        ?.Select(x => x.Agent.Device!.GroupId == null
                                            ? Guid.Empty
                                            : (Guid)x.Agent.Device.GroupId);

                                    // Counts all file scan entries in the window against the same
                                    // strict threshold.
                                    if (malwareProgram.Count() <=
                                        notificationSetting.NumberOfEvents)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = malwareProgram;
                                    break;
                                }
                                case NotificationType.CurrentInstallerAlert:
                                {
                                    var installers =
                                        context.Installers.AsNoTracking().Where(x => x.Version != null);

                                    if (installers == null || !installers.Any())
                                    {
                                        break;
                                    }

                                    bool isUpdate = false;
                                    foreach (var installer in installers)
                                    {
                                        if (isUpdate)
                                        {
                                            break;
                                        }

                                        var installerDto = _mapper.Map<InstallerDto>(installer);
                                        isUpdate = InstallerUpdateChecker.IsUpdateExist(installerDto, null);
                                    }

                                    sendEmail = isUpdate;
                                    break;
                                }
                                case NotificationType.NewDeviceAlert:
                                {
                                    var dateTime = GeneralVariables.GetTenMinutesAgo();

                                    // Every device whose earliest agent was created after the
                                    // cutoff, regardless of group.
                                    var query = context.Devices
                                        .Include(x => x.Agents)
                                        .AsNoTracking()
                                        .Where(x => x.Agents != null
                                                    && x.Agents.OrderBy(y => y.CreationTime).FirstOrDefault()!.CreationTime > dateTime)
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);

                                    if (query.Count() == 0)
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = query;
                                    break;
                                }
                                case NotificationType.ProtectionDisabledWarning:
                                {
                                    // All devices with a Suspended agent, with no group
                                    // restriction.
                                    var query = context.Devices
                                        .Where(x => x.Agents.Any()
                                                    && x.Agents.Any(a => a.State == AgentState.Suspended));

                                    if (query == null || !query.Any())
                                    {
                                        break;
                                    }

                                    sendEmail = true;
                                    groupIdsPermittedTasksBelongTo = query
                                        .Select(x => x.GroupId == null ? Guid.Empty : (Guid)x.GroupId);
                                    break;
                                }
                                case NotificationType.SourceLimitWarning:
                                {
                                    // The same CPU and memory reduction as in the scoped branch;
                                    // these assignments overwrite cpuUsage and memoryUsage.
                                    cpuUsage = SystemInfo.GlobalCpuUsageCounter().GetValues()
                                        .Select(x => (int)Math.Ceiling(x))
                                        .ToArray()
                                        .Aggregate(0, (acc, x) => acc + x) / 30;

                                    memoryUsage = SystemInfo.GlobalMemoryUsageCounter().GetValues()
                                        .Select(x => (int)Math.Ceiling(x))
                                        .ToArray()
                                        .Aggregate(0, (acc, x) => acc + x) / 30;

                                    var notificationPercentageRatio =
                                        JsonConvert.DeserializeObject<NotificationPercentageRatio>(
                                            notificationSetting.PercentageRatioArguments);

                                    if (cpuUsage >= notificationPercentageRatio?.PercentageRatio
                                        || memoryUsage >= notificationPercentageRatio?.PercentageRatio)
                                    {
                                        sendEmail = true;
                                    }

                                    break;
                                }
                            }
                        }

                        //Check if the user is allowed to receive this notification type
                        if (sendEmail)
                        {
                            // This is set before the permission filters run, so a later continue
                            // skips only this user's delivery, not the setting's
                            // SendEmailAndSyslog call.
                            sendEmailAndSyslog = true;

                            //Check if the current user had admin access
                            var userHelper = await UserHelper.CheckUserAdmin(context, user.Id);

                            // Admins skip every filter below and go straight to
                            // SendNotificationAsync once the rule fires; UserHelper.CheckUserAdmin
                            // decides who counts as an admin.
                            if (!userHelper.IsAdmin)
                            {
                                if (user.Role != UserRole.User)
                                {
                                    //check if user is not supervisor
                                    if ((int)notificationSetting.Type is 1 or 2)
                                    {
                                        continue;
                                    }
                                }

                                // This is computed for every non-admin but is read only by the
                                // installer check that follows.
                                var readWritePermission =
                                    user.WritePermissionId.HasAny(PageId.Notifications);

                                // A non-admin receives installer alerts only when
                                // WritePermissionId.HasAny(PageId.Notifications) holds; otherwise
                                // this subscription is skipped.
                                if (notificationSetting.Type == NotificationType.CurrentInstallerAlert
                                    && !readWritePermission)
                                {
                                    //Installer update notification requires NotificationCenter write permission.
                                    continue;
                                }

                                // faultyTaskUserIds stays null until a FailedServerTaskAlert has
                                // fired during this pass; while it is null, permittedUser is
                                // false.
                                var permittedUser = faultyTaskUserIds != null
                                                    && faultyTaskUserIds.Contains(user.Id);

                                //Server Tasks do not have a matching group, Right Click Task do not have a matching group
                                if (notificationSetting.Type == NotificationType.FailedServerTaskAlert
                                    && !permittedUser)
                                {
                                    continue;
                                }

                                // The group match applies only when a group query is stored. Rules
                                // that store none, such as SourceLimitWarning, go straight to
                                // delivery, and CurrentInstallerAlert and FailedServerTaskAlert
                                // are excluded by type.
                                if (groupIdsPermittedTasksBelongTo != null
                                    && notificationSetting.Type != NotificationType.CurrentInstallerAlert
                                    && notificationSetting.Type != NotificationType.FailedServerTaskAlert)
                                {
                                    // Reads the groups loaded with the user entity. A user with no
                                    // permitted groups is not filtered by group at all and
                                    // receives the alert.
                                    var usersPermittedGroups =
                                        user.PermittedGroups.Select(x => x.GroupId);

                                    //Skip sending if the user doesn't have matching groups right now
                                    if (usersPermittedGroups.Count() > 0)
                                    {
                                        // Wraps the stored query in Distinct and keeps the result
                                        // in the same variable; the Any below then runs it against
                                        // the database.
                                        groupIdsPermittedTasksBelongTo =
                                            groupIdsPermittedTasksBelongTo.Distinct();

                                        // Delivery needs at least one overlap. If the rule found
                                        // groups A and B and the user is permitted B and C, B
                                        // matches and the alert goes out; with only C permitted,
                                        // it is skipped.
                                        var anyMatchingGroups = groupIdsPermittedTasksBelongTo.Any(
                                            x => usersPermittedGroups.Contains(x));

                                        if (anyMatchingGroups == false)
                                        {
                                            continue;
                                        }
                                    }
                                }
                            }

                            // Every call passes an empty device list and a null argument, together
                            // with the current CPU and memory figures as strings.
                            var devicesInfoList = new List<DevicesInfo>();
                            var emailSent = await SendNotificationAsync(context,
                                notificationSetting,
                                userNotification,
                                devicesInfoList,
                                null,
                                cpuUsage.ToString(),
                                memoryUsage.ToString());

                            // Changes on the shared context are saved only when
                            // SendNotificationAsync reports success.
                            if (emailSent)
                            {
                                try
                                {
                                    // A failed save is caught right here, so the loop moves on to
                                    // the next subscriber instead of ending the pass.
                                    await context.SaveChangesAsync();
                                }
                                catch (Exception ex)
                                {
                                    // The message from ExceptionHandler is discarded, and nothing
                                    // is rethrown.
                                    _ = ExceptionHandler.GetExceptionMessage(ex,
                                        weltaRel.ExceptionHandler.Models.Language.English);
                                }
                            }
                        }
                    }

                    // Runs once per setting, after every subscriber has been evaluated, with null
                    // as the third argument.
                    if (sendEmailAndSyslog)
                    {
                        await SendEmailAndSyslog(context, notificationSetting, null);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception not caught by the save handler ends the whole pass here and leaves the
            // remaining settings unevaluated; this message is discarded as well.
            _ = ExceptionHandler.GetExceptionMessage(exception,
                weltaRel.ExceptionHandler.Models.Language.English);
        }
    }
}
