/*
 * Removes devices and every row tied to them from the database, either by id or when a policy's
 * no-contact day limit has passed. It also offers helpers for group filtering, IP range checks,
 * Guid filter expressions, group ancestry and threat counts.
 * CheckAndDeleteMaxDaysForNotConnectedDevices reads the day limits and passes each expired device
 * id to RemoveDevice. RemoveDevice opens its own context and deletes per-agent data, then
 * device-owned rows in stages, then the device, and finally its remote license. On failure it
 * passes the exception to GetExceptionMessage and re-queues the id through
 * RemoveDevicesHelper.Enqueue.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.Record;
using NPOI.Util.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Web;
using Microsoft.Extensions.Logging;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public partial class DevicesHelper
    {
        /// <summary>
        /// Static and assigned only by Init, so one mapper is shared by every caller of this class.
        /// </summary>
        private static IMapper _mapper;

        public static void Init(IMapper mapper)
        {
            _mapper = mapper;
        }

        /// <summary>
        /// Being async void, this cannot be awaited by callers, and every exception ends in the
        /// outer catch. Devices are removed one at a time through RemoveDevice, which uses its own
        /// context, so db here only reads.
        /// </summary>
        public static async void CheckAndDeleteMaxDaysForNotConnectedDevices()
        {
            try
            {
            var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
            builder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

            using var db = new ValvarelDbContext(builder.Options, null);
            // A policy's day limit is its "MaxDaysForNoContact" property; policies linked to no group
            // apply to every device.
            var policies = db.Policies.Include(x => x.PolicyProperties).Where(x => !x.GroupPolicies.Any() && x.PolicyProperties.Any(y => y.Name == "MaxDaysForNoContact")).ToList();
            if (policies is null)
                return;

            DateTime deleteDate;

            foreach (var policy in policies)
            {
                // Worked example: a property value of "30" gives a cutoff 30 days before now. A
                // missing or non-numeric value gives 0 days, so the cutoff is now and every device
                // seen or created before now matches.
                deleteDate = DateTime.UtcNow.Subtract(new TimeSpan(MaxDaysForNoContact(policy),0,0,0));

                // This query has no group filter. A device matches when it was last seen at or
                // before the cutoff, or when it never connected (LastSeenTime unset) and was
                // recorded at or before the cutoff.
                var devices = db.Devices.Where(x => (x.LastSeenTime != DateTime.MinValue && x.LastSeenTime <= deleteDate) || (x.LastSeenTime == DateTime.MinValue && x.CreationTime <= deleteDate));

                // The query is enumerated here while each deletion runs in RemoveDevice's separate
                // context, so changes there are not tracked by db.
                foreach(var device in devices)
                {
                    await RemoveDevice(device.Id);
                }
            }

            // A policy linked to groups applies to the devices of each of its groups.
            var groupPolicies = db.GroupPolicies.Include(x => x.Policy).ThenInclude(x => x.PolicyProperties).Where(x => x.Policy.PolicyProperties.Any(y => y.Name == "MaxDaysForNoContact")).ToList();
            if (groupPolicies is null)
                return;

            foreach (var policy in groupPolicies)
            {
                deleteDate = DateTime.UtcNow.Subtract(new TimeSpan(MaxDaysForNoContact(policy.Policy), 0, 0, 0));
                // Despite its name, this selects device Ids: devices of the policy's group that
                // pass the same cutoff test as the ungrouped pass.
                var groupIds = db.Devices.Where(x => x.GroupId == policy.GroupId && ((x.LastSeenTime != DateTime.MinValue && x.LastSeenTime <= deleteDate) || (x.LastSeenTime == DateTime.MinValue && x.CreationTime <= deleteDate))).Select(x => x.Id);

                foreach (var groupId in groupIds)
                {
                    await RemoveDevice(groupId);
                }
            }
            }
            catch (Exception ex)
            {
                // The result is discarded; unlike RemoveDevice, nothing is re-queued here, so a
                // failure stops the remaining policies.
                ex.GetExceptionMessage();
            }
        }

        /// <summary>
        /// Takes the first property named MaxDaysForNoContact. A missing property or unparsable
        /// value yields 0, because TryParse sets the out value to 0 on failure. A value such as
        /// "-5" gives a cutoff five days in the future.
        /// </summary>
        private static int MaxDaysForNoContact(Policy policy)
        {
            int.TryParse(policy.PolicyProperties.FirstOrDefault(x => x.Name == "MaxDaysForNoContact")?.Value, out var days);
            return days;
        }

        /// <summary>
        /// Order matters here. Per-agent rows go first, then agents and device-owned rows, then
        /// helper-managed entries, then the device itself. The license is released last, and only
        /// after the device delete is saved. Any failure re-queues the whole device id.
        /// </summary>
        public static async Task RemoveDevice(Guid deviceId)
        {
            var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
            builder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());

            // Also to remove from database
            using var dbContext = new ValvarelDbContext(builder.Options,null);

            try
            { 
                var device = await dbContext.Devices.Include(x=>x.Group).FirstOrDefaultAsync(x => x.Id == deviceId);

                if (device == null)
                    return;

                // Read before any deletion, because the lookup takes the device, and released only
                // at the end.
                var remoteLicensedUserDto = await RemoteLicensedUserHelper.GetRemoteLicensedUser(dbContext, device);

                // Remove associated agents
                List<Agent> agents = await dbContext.Agents.Where(x => x.DeviceId == device.Id).ToListAsync();
                // A failure for one agent re-queues the device but does not stop the loop, so the
                // later stages still run.
                foreach (Agent agent in agents)
                {
                    try
                    {
                        // Remove whitelistdata first, because they have refs to agentsubtasks and threats.
                        dbContext.WhiteListData.RemoveRange(dbContext.WhiteListData.Where(x => x.AgentId == agent.Id));
                        
                        // Agent subtasks
                        dbContext.AgentSubtasks.RemoveRange(dbContext.AgentSubtasks.Where(x => x.AgentId == agent.Id));

                        // url log entries
                        dbContext.UrlScanLogEntries.RemoveRange(dbContext.UrlScanLogEntries.Where(x => x.AgentId == agent.Id));

                        // FilescanLogEntres
                        dbContext.FileScanLogEntries.RemoveRange(dbContext.FileScanLogEntries.Where(x => x.AgentId == agent.Id));

                        // ScanLogs
                        dbContext.ScanLogs.RemoveRange(dbContext.ScanLogs.Where(x => x.AgentId == agent.Id));

                        // Agent tasks
                        var tasks = dbContext.AgentTasks.Include(x => x.Subtasks).Where(x => x.Subtasks.Any() && x.Subtasks.All(y => y.AgentId == agent.Id));
                        // Only tasks whose subtasks all belong to this agent are removed. Tasks
                        // shared with other agents, and tasks with no subtasks, are kept.
                        dbContext.AgentTasks.RemoveRange(tasks);

                        // Deletes threats in this agent's URL log entries that are referenced by
                        // at most one distinct agent, meaning this one. ExecuteSqlRaw runs at once
                        // with {0} sent as a parameter, while the log entry RemoveRange above is
                        // only staged, so the entries still exist when counted.
                        var query = @"DELETE FROM Threats WHERE Id IN 
                                         (SELECT ThreatId FROM 
                                              (SELECT ThreatId, COUNT(DISTINCT(AgentId)) AS DeviceCount FROM UrlScanLogEntries
                                	             WHERE ThreatId IN 
                	                           (SELECT DISTINCT ThreatId from UrlScanLogEntries
                                		               WHERE AgentId = {0}) GROUP BY ThreatId) AS USLE WHERE USLE.DeviceCount <= 1)";

                        dbContext.Database.ExecuteSqlRaw(query, agent.Id);

                        // Same rule for file scan entries. Counting is per table, so references in
                        // the URL log are not considered here.
                        query = @"DELETE FROM Threats WHERE Id IN 
                                          (SELECT ThreatId FROM 
                                                (SELECT ThreatId, COUNT(DISTINCT(AgentId)) AS DeviceCount FROM FileScanLogEntries
                                	                WHERE ThreatId IN 
                	                              (SELECT DISTINCT ThreatId from FileScanLogEntries
                                		                  WHERE AgentId = {0}) GROUP BY ThreatId) AS USLE WHERE USLE.DeviceCount <= 1)";

                        dbContext.Database.ExecuteSqlRaw(query, agent.Id);
                    } 
                    catch (Exception ex)
                    {
                        ex.GetExceptionMessage();
                        // The device id is queued for another removal attempt.
                        RemoveDevicesHelper.Enqueue(deviceId);
                    }
                }

                // Redis records are cleared only when Redis is in use, and before the agent rows
                // are saved as removed.
                if (ValvarelWebHost.IsRedisInUse())
                {
                    // Since agents are removed also their agentsubtasks their redis pool records should be removed also.
                    foreach (var agent in agents)
                    {
                         RedisHelper.ClearAgentSubTasksWithAgentId(agent.Id);
                    }
                }

                // Commits the staged per-agent deletions before the agents themselves are removed,
                // so dependent rows go first.
                await dbContext.SaveChangesAsync();

                dbContext.Agents.RemoveRange(agents);

                // Remove device identifiers
                dbContext.DeviceIdentifiers.RemoveRange(dbContext.DeviceIdentifiers.Where(x =>  x.DeviceId == device.Id));

                // Network adaptors.
                dbContext.NetworkAdapters.RemoveRange(dbContext.NetworkAdapters.Where(x => x.DeviceId == device.Id));

                // DeviceLocations.
                dbContext.DeviceLocations.RemoveRange(dbContext.DeviceLocations.Where(x => x.DeviceId == device.Id));

                // StorageDisks
                dbContext.StorageDisks.RemoveRange(dbContext.StorageDisks.Where(x => x.DeviceId == device.Id));
                // Saves the agents together with the device's identifiers, adapters, locations and
                // disks.
                await dbContext.SaveChangesAsync();

                // Remove ScheduledDevice
                dbContext.ScheduledDevices.RemoveRange(dbContext.ScheduledDevices.Where(x => x.DeviceId == device.Id));
                // Each table from here on is saved separately. If one save fails, the earlier ones
                // stay committed and the catch re-queues the id.
                await dbContext.SaveChangesAsync();

                // Remove DevicePolicies
                dbContext.DevicePolicies.RemoveRange(dbContext.DevicePolicies.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove InstalledApplications
                dbContext.InstalledApplications.RemoveRange(dbContext.InstalledApplications.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove WindowsUpdates
                dbContext.WindowsUpdates.RemoveRange(dbContext.WindowsUpdates.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove InternetActivityLogs
                dbContext.InternetActivityLogs.RemoveRange(dbContext.InternetActivityLogs.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove CLLogs
                dbContext.CLLogs.RemoveRange(dbContext.CLLogs.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove FileIntegrities
                dbContext.FileIntegrities.RemoveRange(dbContext.FileIntegrities.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove LogSettingsDeviceAndGroup
                dbContext.LogSettingsDeviceAndGroup.RemoveRange(dbContext.LogSettingsDeviceAndGroup.Where(x => x.DeviceId == device.Id));
                await dbContext.SaveChangesAsync();

                // Remove LocalUserDevices and remove users if no device connections remains
                await RemoveLocalUserDevices(dbContext, device);

                // Remove ExcludedItemDeviceEntries
                await ExludedItemHelper.CheckDeviceExcludedItemEntryConnection(dbContext, device.Id);

                // Remove FileBlackAndWhiteListDeviceEntries
                await FileHelper.CheckDeviceBlackAndWhitelistEntryConnection(dbContext, device.Id);

                // Removed PFRuleDeviceEntries
                await PFRuleHelper.CheckDevicePFRuleEntryConnection(dbContext, device.Id);

                // Remove Device.
                dbContext.Devices.Remove(device);
                // The device row goes only after every dependent table above has been cleared and
                // saved.
                await dbContext.SaveChangesAsync();

                if(remoteLicensedUserDto != null)
                    await RemoteLicensedUserHelper.RemoveLicense(remoteLicensedUserDto);

            }
            catch (Exception ex)
            {
                ex.GetExceptionMessage();
                RemoveDevicesHelper.Enqueue(deviceId);
            }
        }

        /// <summary>
        /// Both ends are inclusive, comparing the values GetIntFromIpAddress returns. If start is
        /// greater than end nothing matches, and any exception during conversion yields false.
        /// </summary>
        public static bool IsInRange(string startIpAddr, string endIpAddr, string address)
        {
            try
            {
                var start  = IPHelper.GetIntFromIpAddress(startIpAddr);
                var end    = IPHelper.GetIntFromIpAddress(endIpAddr);
                var inputIp  = IPHelper.GetIntFromIpAddress(address);
            
                return inputIp >= start && inputIp <= end;
            }
            catch (Exception ex)
            {
                ex.GetExceptionMessage();
                return false;
            }
        }


        /// <summary>
        /// Removes the device's local-user links, then deletes users flagged IsLocalUser that have
        /// no links left. The users are materialized before the links are removed, so they are
        /// still known afterwards.
        /// </summary>
        public static async Task RemoveLocalUserDevices(ValvarelDbContext context, Device device)
        {
            var localUserDevices = context.LocalUserDevices.Where(x => x.DeviceId == device.Id);

            // If no local user devices should do nothing.
            if (localUserDevices == null)
                return;

            // Get list of local users before deletion.
            var localUsers = localUserDevices.Select(x => x.User).ToList();
 
            // Saved before the loop, so the Any check below no longer sees this device's links.
            context.LocalUserDevices.RemoveRange(localUserDevices);
            await context.SaveChangesAsync();

            // Check if some local users can be removed.
            foreach (var user in localUsers)
            {
                // Found out devices associated with user.
                var existingLocalUserDevices = context.LocalUserDevices.Where(x => x.UserId == user.Id);

                // If local user has no more devices and user is an local user remove user.
                if (!existingLocalUserDevices.Any() && user.IsLocalUser == true)
                {
                    // Saved per user, so users removed earlier stay removed if a later save fails.
                    context.Users.Remove(user);
                    await context.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Ids with no matching device are skipped. The given context is only used for the
        /// existence check, since RemoveDevice opens its own.
        /// </summary>
        internal static async Task RemoveUnauthorizedDevicesViaDeviceId(ValvarelDbContext context, IEnumerable<Guid> deviceIds  )
        { 
           foreach (Guid item in deviceIds)
           {
                Guid deviceId = item;
                var device = context.Devices.FirstOrDefault(x => x.Id == deviceId);
                if (device != null)
                    await DevicesHelper.RemoveDevice(deviceId).ConfigureAwait(false);  // Also removes the device itself.
           }
        }

        /// <summary>
        /// Only devices still in oldGroupId are removed. A null oldGroupId matches devices with no
        /// group.
        /// </summary>
        internal static async Task RemoveUnauthorizedDevicesViaGroupId(ValvarelDbContext context, IEnumerable<Guid> deviceIds, Guid groupId, Guid? oldGroupId)
        {
            foreach (Guid item in deviceIds)
            {
                Guid deviceId = item;
                var device = context.Devices.FirstOrDefault(x => x.Id == deviceId && x.GroupId == oldGroupId);
                if (device != null)
                    await DevicesHelper.RemoveDevice(deviceId).ConfigureAwait(false);  // Also removes the device itself.
            }
        }

        // Checks group device based on groupIds.
        public static async Task<IQueryable<Device>> CheckGroupDevice(ValvarelDbContext dbContext, IQueryable<Device> query, Guid? groupId)
        {
            // Model => UserDevice           0.a i. USER -> GROUP -> DEVICE
            // Model => LocalUserDevice      0.b ii. USER-> DEVICE
            // Model => Device (new)         0.c iii. YOKSA -> DEVICE

            // Check device via group ids.
            if (groupId is not null)
            {
                // Null means the group does not exist. It differs from an empty query and has to be
                // checked by callers.
                if (!await dbContext.Groups.AnyAsync(x => x.Id == groupId.Value))
                    return null;

                // Keeps devices whose group is among the ids GetChildren returns, and drops
                // devices without a group.
                var subGroupIds = (await GroupHelper.GetChildren(dbContext, groupId.Value)).Select(x => x.Value).ToList();
                query = query.Where(x => x.GroupId.HasValue && subGroupIds.Contains(x.GroupId.Value));
            }

            // With a null groupId the query comes back unfiltered.
            return query;
        }

        /// <summary>
        /// Builds param.columnName == value for a string filter and returns null when filterValue
        /// is not a Guid, so callers must handle null. The constant is typed Guid?, so the named
        /// property has to be Guid? for Expression.Equal to accept it.
        /// </summary>
        public static Expression CreateGuidFilterExpression(
            ParameterExpression param,
            string columnName,
            string filterValue)
        {
            // Used for guid typecoded filters.
            MemberExpression accessProperty = Expression.Property(param, columnName);

            Guid valueGuid;
            Guid? parsedGuid = Guid.TryParse(filterValue, out valueGuid) ? valueGuid : (Guid?)null;

            if (!parsedGuid.HasValue)
                return null;

            ConstantExpression constantValue = Expression.Constant(parsedGuid, typeof(Guid?));

            return Expression.Equal(accessProperty, constantValue);
        }

        /// <summary>
        /// Walks up the parents of node, pushing each ancestor found in groupArray; node itself is
        /// not pushed. Example: C under B under A pushes B then A, so popping yields A then B, root
        /// first. The walk stops at a parent missing from the array or a group that is its own
        /// parent.
        /// </summary>
        public static Stack<Group> GetNavigationPath(Group[] groupArray, Group node)
        {
            Stack<Group> navigationStack = new();

            var currentNode = node;
            while (currentNode != null)
            {
                currentNode = groupArray.FirstOrDefault(x => x.Id == currentNode.ParentId && x.Id != currentNode.Id);
                if (currentNode != null)
                    navigationStack.Push(currentNode);
            }


            return navigationStack;
        }

        /// <summary>
        /// Counts scan log rows, not distinct threats. Each agent adds its file and URL log entry
        /// counts, using two queries per agent in a fresh context.
        /// </summary>
        public static long ThreatCount(ICollection<Agent> agents)
        {
            var threatCount = 0;
            var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
            builder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            using var dbContext = new ValvarelDbContext(builder.Options, null);
            if (!agents.Any())
                return 0;

            foreach (var agent in agents)
            {
                threatCount += dbContext.FileScanLogEntries.Where(s => s.AgentId == agent.Id).Count() + dbContext.UrlScanLogEntries.Where(s => s.AgentId == agent.Id).Count();
            }

            return threatCount;
        }
    }
}
