/*
 * Picks device agents to become super agents and queues one SuperAgent task for each group that
 * yields at least one. CheckSuperAgent first gets the current distribution points from
 * GetListOfDistribitionPoint, which matches update-server hosts against device host addresses. It
 * then reads the AutomaticSuperAgent, MinDevicesForAutoSuperAgent and MaxAutoSuperAgents settings
 * and stops early when the feature is off, the fleet is too small or the cap is already reached.
 * Next it walks the static groups and filters their devices by platform, processor, memory, disk
 * and agent version. The chosen agent ids go to TaskHelper.InsertTaskInternal. Both methods build
 * their own context from the connection string stored by Init, and CheckSuperAgent does nothing
 * until Init has stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler.Models;
using Language = weltaRel.ExceptionHandler.Models.Language;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class SuperAgentHelper
    {
        /// <summary>
        /// Static, so it is shared by all callers; Init sets it and both methods read it to build a
        /// fresh database context.
        /// </summary>
        private static string _connectionString;
        public static void Init(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The hourly pass awaits it to its end, so an exception reaches the pass.
        /// </summary>
        public static async Task CheckSuperAgent()
        {
            // With no connection string nothing can be queried, so the pass ends quietly instead
            // of failing.
            if (string.IsNullOrEmpty(_connectionString))
            {
                return;
            }
            // Uses its own context; the result stands for the super agents already in place,
            // counted overall against the cap and per group below.
            var listOfDistpoints = await GetListOfDistribitionPoint();
            // This context is built for a single pass from the stored connection string, gets no
            // IHttpContextAccessor, and is disposed when the pass ends.
            var optionBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionBuilder.UseCustomContextOptionBuilder(_connectionString);
            using (var dbContext = new ValvarelDbContext(optionBuilder.Options, (IHttpContextAccessor)null))
            {

                var automaticSuperAgentSetting = await dbContext.Settings.FirstOrDefaultAsync(x => x.Key == "AutomaticSuperAgent");
                // A missing row falls back to the GeneralVariables default; a stored value that is
                // not an integer makes int.Parse throw, which ends the pass.
                var minDevicesForAutoSuperAgentCount = await dbContext.Settings.FirstOrDefaultAsync(x => x.Key == "MinDevicesForAutoSuperAgent")
                    is { } minDevicesAutoSuperAgentCountSetting ? int.Parse(minDevicesAutoSuperAgentCountSetting.Value) : GeneralVariables.MinDevicesForAutoSuperAgent;
                var maxSuperAgentCount = await dbContext.Settings.FirstOrDefaultAsync(x => x.Key == "MaxAutoSuperAgents")
                    is { } maxSuperAgentCountSetting ? int.Parse(maxSuperAgentCountSetting.Value) : GeneralVariables.MaxAutoSuperAgents;
                // Only a missing setting or the exact lowercase string "false" turns the feature
                // off; any other value, such as "False" or "0", leaves it on.
                if (automaticSuperAgentSetting == null || automaticSuperAgentSetting.Value == "false")
                {
                    return;
                }


                // This fleet-wide count takes every device in every kind of group, before any
                // hardware filtering.
                var deviceCount = await dbContext.Devices.CountAsync();
                if (deviceCount < minDevicesForAutoSuperAgentCount)
                {
                    return;
                }

                // Example: MaxAutoSuperAgents 3 with three distribution points already found means
                // the cap is reached, so nothing new is queued.
                if (maxSuperAgentCount <= listOfDistpoints.Count())
                {
                    return;
                }

                var groupNodeList = await dbContext.Groups.Select(x=> new GroupNode()
                {
                    Id = x.Id,
                    ParentId = x.ParentId,
                    Name = x.Name,
                    IsDynamic = x.Type != GroupType.Normal ? GroupEnumeration.Dynamic : GroupEnumeration.Static
                }).ToArrayAsync();
                // Groups of any type other than Normal were marked dynamic in the projection, so
                // only static groups remain.
                groupNodeList = groupNodeList.Where(x => x.IsDynamic == GroupEnumeration.Static).ToArray();
                var superAgentCount = listOfDistpoints.Count();
                foreach (var group in groupNodeList)
                {

                    // The query stays unexecuted here; the Count below and the foreach further
                    // down each send it to the database, and AsNoTracking keeps the loaded devices
                    // out of the change tracker.
                    var deviceInGroups = dbContext.Devices
                     .Include(x => x.Agents)
                     .Include(x => x.StorageDisks)
                     .Where(x => x.GroupId == group.Id).AsNoTracking();

                    // The group-size check reuses the fleet-wide minimum and counts every device
                    // in the group before the hardware filter is applied.
                    if (deviceInGroups.Count() < minDevicesForAutoSuperAgentCount)
                    {
                        continue;

                    }

                    var currentSuperAgent = listOfDistpoints.Where(x => x.GroupId == group.Id);
                    if (maxSuperAgentCount <= currentSuperAgent.Count())
                    {
                        return;
                    }
                    // Keeps Windows devices that meet the processor and memory minimums, and a
                    // device passes the disk check when any one of its disks has enough free
                    // space.
                    deviceInGroups = deviceInGroups.Where(x =>
                        x.PlatformType == DevicePlatform.Windows
                        && x.ProcessorCount >= GeneralVariables.MinProcessorForSuperAgent
                        && x.TotalPhysical >= GeneralVariables.MinMemoryForSuperAgent
                        && x.StorageDisks.Any(y => y.FreeSize >= GeneralVariables.MinSizeForSuperAgent));
                    // Filled per group, so each group produces at most one task.
                    var listOfAgent = new List<Guid>();
                    foreach (var deviceInGroup in deviceInGroups)
                    {
                        foreach (var agent in deviceInGroup.Agents)
                        {
                            // Each agent on a qualifying device is checked on its own, so one
                            // device can add more than one agent id.
                            var agentVersion = DevicesModelHelper.GetAgentVersion(agent);
                            if (agentVersion < GeneralVariables.MinAppVersionForSuperAgent)
                            {
                                continue;
                            }
                            // superAgentCount starts at the number of existing distribution points
                            // and carries across groups. Example: cap 5 with 3 points allows two
                            // new agents in total, and every later agent is passed over.
                            if (maxSuperAgentCount <= superAgentCount)
                                continue;

                            listOfAgent.Add(agent.Id);
                            superAgentCount += 1;

                        }
                    }

                    // A group with no eligible agent creates no task.
                    if (listOfAgent.Any())
                    {
                        var taskSetting = new TaskSubmissionDto()
                        {
                            Type = AgentTaskType.SuperAgent
                        };
                        // The task is credited to the user who created the AutomaticSuperAgent
                        // setting and is inserted through this pass's context, once per group
                        // inside the loop.
                        await TaskHelper.InsertTaskInternal(dbContext, null, taskSetting, listOfAgent.ToArray(),
                            automaticSuperAgentSetting.CreatedByUserId);
                    }

                }

            }



        }

        /// <summary>
        /// Returns devices whose OldHostAddress equals the host of an update server that is not
        /// this web host, the agent service host or the update URL. Each result carries the device
        /// id, its group and that address.
        /// </summary>
        public static async Task<List<DistributionPointMiniDto>> GetListOfDistribitionPoint()
        {
            var optionBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionBuilder.UseCustomContextOptionBuilder(_connectionString);
            var distList = new List<DistributionPointMiniDto>();
            List<string> serverHosts = new List<string>();
            using (var dbContext = new ValvarelDbContext(optionBuilder.Options, (IHttpContextAccessor)null))
            {
                // These three addresses are excluded so that only other update servers count as
                // distribution points.
                var valvarelHost = ValvarelWebHost.GetHostAndPort();
                var agentHost = ValvarelWebHost.GetAgentServiceHostAndPort();
                var queryServer = await dbContext.ValvarelServers
                    .Where(x => x.Type == ValvarelServerType.UpdateServer && x.Host != valvarelHost && x.Host != agentHost && x.Host != ValvarelWebHost.GetUpdateUrl())
                    .AsNoTracking().ToListAsync();
                foreach (var server in queryServer)
                {
                    // Servers whose HostOfAddress result is null or empty are left out.
                    string sourceHost = server.Host.HostOfAddress();
                    if (!string.IsNullOrEmpty(sourceHost))
                    {
                        serverHosts.Add(sourceHost);
                    }
                }

                // Only projected here; each host below adds its own filter and runs a separate
                // query.
                var queryDist = dbContext.Devices
                    .Select(x => new DistributionPointMiniDto()
                    {
                        GroupId = x.GroupId,
                        HostAddress = x.OldHostAddress,
                        Id = x.Id
                    }).AsNoTracking();
                if (serverHosts.Any())
                {
                    foreach (var host in serverHosts)
                    {
                        if (distList.Count != serverHosts.Count)
                        {
                            try
                            {
                                var query = queryDist.Where(x => x.HostAddress == host);
                                foreach (var device in query)
                                {
                                    if (device !=null)
                                    {
                                        distList.Add(new DistributionPointMiniDto()
                                        {
                                            GroupId = device.GroupId,
                                            Id = device.Id,
                                            HostAddress = device.HostAddress
                                        });
                                    }
                                }
                                
                            }
                            catch (Exception e)
                            {
                                // The message the handler returns is discarded, so a failing host
                                // is skipped, the remaining hosts are still tried, and the
                                // returned list may be partial.
                                weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(e, Language.English);
                            }
                            
                        }
                    }
                }
               
            }
            // Empty when no update server qualifies or no device address matches.
            return distList;
        }
    }
}
