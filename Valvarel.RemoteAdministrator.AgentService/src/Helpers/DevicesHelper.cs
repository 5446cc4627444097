/*
 * Deletes an agent, and the device too when it was the device's last agent, along with the rows
 * that reference them. It also builds ancestor paths for groups. RemoveAgents and RemoveDevice
 * each open their own ValvarelDbContext from the host's connection string, so they share no
 * tracked state. RemoveAgents calls RemoveDevice only after its own deletions are saved. Child
 * rows are removed before their parents and saved in batches, so a failure partway leaves the
 * earlier batches committed. Both methods pass exceptions to the shared exception handler instead
 * of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using StackExchange.Redis;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public class DevicesHelper
    {
        /// <summary>
        /// Does nothing unless some device owns the agent and that device has been silent for
        /// longer than remoteSyncTimeInterval minutes. When both hold, it deletes the agent-scoped
        /// rows, purges threats that only this agent referenced, detaches and keeps the
        /// Uninstallation subtask, and finally deletes the agent row.
        /// </summary>
        internal static async Task RemoveAgents(Agent agent, int remoteSyncTimeInterval)
        {
            var contextOptionBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            contextOptionBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            using (var dbContext = new ValvarelDbContext(contextOptionBuilder.Options, null))
            {
                var device = dbContext.Devices
                                .FirstOrDefault(x => x.Agents.Any(y => y.Id == agent.Id));

                if (device != null)
                {
                    // Example: a LastSeenTime of 10:00 with an interval of 30 gives 10:30, so
                    // cleanup runs at 10:31 UTC but not at 10:20. The comparison is against
                    // UtcNow, so LastSeenTime has to hold UTC.
                    var remoteSyncInterval = device.LastSeenTime.AddMinutes(remoteSyncTimeInterval);
                    var remoteCheckIsOpen = remoteSyncInterval < DateTime.UtcNow;
                    if (remoteCheckIsOpen)
                    {
                        try
                        {
                            // The device-scoped logs are removed first, and each table is saved on
                            // its own before any agent-scoped removal is queued.
                            dbContext.InternetActivityLogs.RemoveRange(dbContext.InternetActivityLogs.Where(x => x.DeviceId == device.Id));
                            await dbContext.SaveChangesAsync();

                            dbContext.CLLogs.RemoveRange(dbContext.CLLogs.Where(x => x.DeviceId == device.Id));
                            await dbContext.SaveChangesAsync();

                            dbContext.FileIntegrities.RemoveRange(dbContext.FileIntegrities.Where(x => x.DeviceId == device.Id));
                            await dbContext.SaveChangesAsync();

                            dbContext.MediaActivityLogs.RemoveRange(dbContext.MediaActivityLogs.Where(x => x.DeviceId == device.Id));
                            await dbContext.SaveChangesAsync();

                            dbContext.WhiteListData.RemoveRange(dbContext.WhiteListData.Where(x => x.AgentId == agent.Id));
                            // Uninstallation subtasks are left in place so that the one kept below
                            // can outlive the agent.
                            dbContext.AgentSubtasks.RemoveRange(dbContext.AgentSubtasks.Where(x => x.AgentId == agent.Id && x.Type != AgentTaskType.Uninstallation));
                            dbContext.UrlScanLogEntries.RemoveRange(dbContext.UrlScanLogEntries.Where(x => x.AgentId == agent.Id));
                            dbContext.FileScanLogEntries.RemoveRange(dbContext.FileScanLogEntries.Where(x => x.AgentId == agent.Id));

                            dbContext.ScanLogs.RemoveRange(dbContext.ScanLogs.Where(x => x.AgentId == agent.Id));

                            // A task qualifies only when it has subtasks and every one of them belongs
                            // to this agent.
                            var tasksToDelete = dbContext.AgentTasks.Include(x => x.Subtasks)
                                .Where(x => x.Subtasks.Any() && x.Subtasks.All(y => y.AgentId == agent.Id && x.Type != AgentTaskType.Uninstallation));

                            // Any() is needed because All() is true for a task with no subtasks.
                            // The condition also skips tasks whose own Type is Uninstallation.
                            // Like the removals above, this one is only queued until the next
                            // save.
                            dbContext.AgentTasks.RemoveRange(tasksToDelete);

                            #region Remove Threats if they still have pointing:

                            // Deletes threats referenced by this agent's URL scan entries when at
                            // most one distinct agent references them. The agent's own entries are
                            // still in the database at this point, because their removal has only
                            // been queued. So a count of 1 means this agent alone uses the threat.
                            string sql1 =
                                "DELETE FROM Threats WHERE Id IN \r\n                                        (SELECT ThreatId FROM \r\n                                            (SELECT ThreatId, COUNT(DISTINCT(AgentId)) AS DeviceCount FROM UrlScanLogEntries\r\n                                \t            WHERE ThreatId IN \r\n                \t\t\t        (SELECT DISTINCT ThreatId from UrlScanLogEntries\r\n                                \t\t            WHERE AgentId = '" +
                                agent.Id.ToString() + "') GROUP BY ThreatId) AS USLE WHERE USLE.DeviceCount <= 1)";
                            dbContext.Database.ExecuteSqlQuery(sql1);

                            // Runs the same purge for threats referenced through file scan
                            // entries.
                            string sql2 =
                                "DELETE FROM Threats WHERE Id IN \r\n                                        (SELECT ThreatId FROM \r\n                                            (SELECT ThreatId, COUNT(DISTINCT(AgentId)) AS DeviceCount FROM FileScanLogEntries\r\n                                \t            WHERE ThreatId IN \r\n                \t\t\t            (SELECT DISTINCT ThreatId from FileScanLogEntries\r\n                                \t\t                WHERE AgentId = '" +
                                agent.Id.ToString() + "') GROUP BY ThreatId) AS USLE WHERE USLE.DeviceCount <= 1)";
                            dbContext.Database.ExecuteSqlQuery(sql2);

                            #endregion

                            #region Create a new AgentSubtask which has the device's informations to keep track when cleaning the agent appliation from computer:
                            var subTaskForKeepingLastValidTrackOfDevice = await dbContext.AgentSubtasks.FirstOrDefaultAsync(x => x.AgentId == agent.Id && x.Type == AgentTaskType.Uninstallation);
                            if (subTaskForKeepingLastValidTrackOfDevice != null)
                            {
                                subTaskForKeepingLastValidTrackOfDevice.AgentId = null;
                                subTaskForKeepingLastValidTrackOfDevice.Agent = null;
                                subTaskForKeepingLastValidTrackOfDevice.DeviceName = device.Name + "-(" + device.HostAddressIpAddress + ")";
                                await dbContext.SaveChangesAsync();
                            }


                            #endregion
                        }
                        catch (Exception exception)
                        {
                            // Failures are reported but not rethrown, so Redis clearing and agent
                            // deletion still run after a partial cleanup.
                            weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, weltaRel.ExceptionHandler.Models.Language.English);
                        }

                        if (ValvarelWebHost.IsRedisInUse())
                        {
                            // When Redis is in use, the agent's subtasks are cleared there as
                            // well.
                            RedisHelper.ClearAgentSubTasksWithAgentId(agent.Id);
                        }

                        // Commits any removals still pending, for example when no Uninstallation
                        // subtask existed to trigger the save above.
                        await dbContext.SaveChangesAsync();

                        #region Remove agents with tasks again if it has tasks: 
                        // Reloads the agent through this context, replacing the passed-in
                        // instance. If the row is already gone, nothing further happens.
                        agent = dbContext.Agents.FirstOrDefault(x => x.Id == agent.Id);
                        if (agent != null)
                        {
                            dbContext.Agents.Remove(agent);
                            await dbContext.SaveChangesAsync();

                            // When the device is left with no agents, RemoveDevice deletes it in a
                            // separate context.
                            if (device.Agents.Count() == 0)
                            {
                                await RemoveDevice(device.Id);
                            }
                        }
                        #endregion

                    }

                }

            }
        }
        /// <summary>
        /// Deletes a device and every listed table's rows that reference it, then releases its
        /// remote license. A device id that matches nothing returns quietly. Any failure is
        /// reported and the id is queued with RemoveDevicesHelper.Enqueue. Saves happen between
        /// tables, so a later run for the same id finds only the rows that survived the failed one.
        /// </summary>
        public static async Task RemoveDevice(Guid deviceId)
        {
            var contextOptionBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            contextOptionBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            using (var dbContext = new ValvarelDbContext(contextOptionBuilder.Options, null))
            {
                try
                {
                    var device = await dbContext.Devices
                                      .Include(x => x.Group) //Important for License calculations. Just Description
                                      .FirstOrDefaultAsync(x => x.Id == deviceId);

                    if (device == null)
                    {
                        return;
                    }
                    //Get License of device before all datas fetched.
                    var userOfRemoteLicenceOfDevice = await RemoteLicensedUserHelper.GetRemoteLicensedUser(dbContext, device);


                    // Remove Device Identifiers:
                    dbContext.DeviceIdentifiers.RemoveRange(dbContext.DeviceIdentifiers.Where(x => x.DeviceId == device.Id));

                    // Remove Network Adapters:
                    dbContext.NetworkAdapters.RemoveRange(dbContext.NetworkAdapters.Where(x => x.DeviceId == device.Id));

                    // Remove Locations:
                    dbContext.DeviceLocations.RemoveRange(dbContext.DeviceLocations.Where(x => x.DeviceId == device.Id));

                    // Remove Storage Disks:
                    dbContext.StorageDisks.RemoveRange(dbContext.StorageDisks.Where(x => x.DeviceId == device.Id));

                    await dbContext.SaveChangesAsync();

                    // Remove Scheduled Device:
                    dbContext.ScheduledDevices.RemoveRange(dbContext.ScheduledDevices.Where(x => x.DeviceId == device.Id));

                    await dbContext.SaveChangesAsync();

                    //Remove DevicePolicies:
                    dbContext.DevicePolicies.RemoveRange(dbContext.DevicePolicies.Where(x => x.DeviceId == device.Id));
                    await dbContext.SaveChangesAsync();

                    // Remove Installed Applications:
                    dbContext.InstalledApplications.RemoveRange(dbContext.InstalledApplications.Where(x => x.DeviceId == device.Id));

                    await dbContext.SaveChangesAsync();

                    // Remove Windows Updates:
                    dbContext.WindowsUpdates.RemoveRange(dbContext.WindowsUpdates.Where(x => x.DeviceId == device.Id));

                    await dbContext.SaveChangesAsync();

                    // Remove Internet Activities:
                    dbContext.InternetActivityLogs.RemoveRange(dbContext.InternetActivityLogs.Where(x => x.DeviceId == device.Id));

                    await dbContext.SaveChangesAsync();

                    // Remove CL Logs:
                    dbContext.CLLogs.RemoveRange(dbContext.CLLogs.Where(x => x.DeviceId == device.Id));
                    await dbContext.SaveChangesAsync();

                    // Remove File Integrities:
                    dbContext.FileIntegrities.RemoveRange(dbContext.FileIntegrities.Where(x => x.DeviceId == device.Id));
                    await dbContext.SaveChangesAsync();

                    // Remove Media Activity Logs:
                    dbContext.MediaActivityLogs.RemoveRange(dbContext.MediaActivityLogs.Where(x => x.DeviceId == device.Id));
                    await dbContext.SaveChangesAsync();

                    // Remove LogSettingsDeviceAndGroups:
                    dbContext.LogSettingsDeviceAndGroup.RemoveRange(dbContext.LogSettingsDeviceAndGroup.Where(x => x.DeviceId == device.Id));
                    await dbContext.SaveChangesAsync();

                    // Remove Device:
                    dbContext.Devices.Remove(device);

                    // The device row is saved last, after every dependent table has been cleared.
                    await dbContext.SaveChangesAsync();

                    // The license user was captured before the deletions began, and it is released
                    // only once the device row is gone. A device without a license user skips this
                    // step.
                    if (userOfRemoteLicenceOfDevice != null)
                    {
                        await RemoteLicensedUserHelper.RemoveLicense(userOfRemoteLicenceOfDevice);
                    }

                }
                catch (Exception exception)
                {
                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, weltaRel.ExceptionHandler.Models.Language.English);
                    // Also reached when only the license release failed, even though the device
                    // row was already deleted by then.
                    RemoveDevicesHelper.Enqueue(deviceId);
                }
            }
        }

        /// <summary>
        /// The function can be used to get stack of parents from root to given node
        /// </summary>
        /// <param name="groupArray"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public static Stack<Group> GetNavigationPath(Group[] groupArray, Group node)
        {
            // Walks upward through ParentId and pushes each ancestor found in groupArray; the node
            // itself is never pushed. The root is pushed last, so it pops first. Example: with
            // root A, child B and grandchild C, calling this for C pushes B then A, and popping
            // yields A, B. A node whose parent is not in the array gives an empty stack.
            var stack = new Stack<Group>();
            var parent = node;
            while (parent != null)
            {
                // The walk stops at the first group whose ParentId matches no Id in the array.
                parent = groupArray.FirstOrDefault(x => x.Id == parent.ParentId);
                if (parent != null)
                    stack.Push(parent);
            }
            return stack;
        }
    }
}
