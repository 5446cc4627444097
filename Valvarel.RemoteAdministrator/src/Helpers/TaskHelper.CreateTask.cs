using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Report;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Helpers;

public static partial class TaskHelper
{
    public static async Task CreateTask(ValvarelDbContext dbContext, HttpRequest request, TaskSubmissionDto taskSubmissionDto, bool isPermitted = false, User user = null)
    {
        try
        {            
            var returnValue = new List<Agent>();
            var selectedAgents = taskSubmissionDto.SelectedAgents ?? new List<Guid>();
            var selectedGroups = taskSubmissionDto.SelectedGroups ?? new List<Guid>();

            if (taskSubmissionDto.Type == AgentTaskType.LiveScan)
            {
                // LiveScan assumes at least one selected agent; an empty list throws here, and the
                // outer catch logs it and nothing is written.
                var agent = await dbContext.Agents
                    .Include(x => x.Device)
                    .FirstOrDefaultAsync(x => x.Id == selectedAgents[0]);

                // A detection is matched by ScanDetectionName equal to the raw Parameters string,
                // so the first row with that exact text is reused for any agent; a detection name
                // that was never seen adds a new row.
                var logEntry = await dbContext.FileScanLogEntries.FirstOrDefaultAsync(x => x.ScanDetectionName == taskSubmissionDto.Parameters);

                // A row that already has an action is reset to None, stamped with the current time
                // and moved to this agent; a row still at None falls through and a second row is
                // added for the same detection.
                if (logEntry != null && logEntry.ScanAction != ScanAction.None)
                {
                    logEntry.DatabaseInsertionTime = DateTime.UtcNow;
                    logEntry.ScanAction = ScanAction.None;
                    logEntry.Agent = agent;
                    dbContext.FileScanLogEntries.Update(logEntry);
                }
                else
                {
                    logEntry = CreateScanFileEntry(agent, taskSubmissionDto.Parameters);
                    await dbContext.FileScanLogEntries.AddAsync(logEntry, default);
                }
                await dbContext.SaveChangesAsync();

                var response = returnValue.SaveTaskBulk(dbContext, request, taskSubmissionDto, isPermitted).Result;
                // SaveTaskBulk is called on an always-empty list and its result is blocked on with
                // .Result; the live-scan row above is already saved, so a failure here leaves that
                // row in place with no task behind it.
                bool emailSettingStatus = (await dbContext.SystemOptions.FirstOrDefaultAsync(x => x.Name == SystemOption.SendLiveScanWarningEmail))?.Value == "True";
                if (emailSettingStatus)
                {
                    try
                    {
                        var agents = await dbContext.Agents.Where(x => selectedAgents.Contains(x.Id)).ToListAsync();
                        Mailer mailer = Mailer.Create(ValvarelWebHost.Configuration.GetSection("Email"));
                        List<ValvarelMailMessage> mailMessages = new List<ValvarelMailMessage>();

                        // The per-agent message to the group recipients is built only when the
                        // entry assembly is not the API host; administrator mails below are sent
                        // either way.
                        if (Assembly.GetEntryAssembly()?.GetName().Name != "Valvarel.RemoteAdministrator.API") {
                            // logEntry is the reused row or the fresh entry the branch above added.
                            var message = Mailer.GetLiveScanInfectedMessage(request, user, agents.First().Name, logEntry.Name, logEntry);
                            message.Type = MailMessageType.LiveScanInfected;
                            Mailer.AddCompanyLogoLink(message.Links, request, logEntry.Agent?.Device?.CompanyLogoName);

                            message = await message.ConfigureGroupMessage(dbContext, null, GroupEmailSettingType.LiveScanInfected);

                            mailMessages.Add(message);
                        }
                        var adminUsers = await dbContext.AdminUsers.Include(x => x.User).Include(x => x.Groups).ToListAsync();

                        // Without permission or without a caller, only admins holding one of the
                        // selected groups are mailed; with both, every admin is mailed. An empty
                        // group selection therefore reaches nobody unless the caller is permitted.
                        if (!isPermitted || user == null)
                        {
                            adminUsers = adminUsers.Where(x => x.Groups.Exists(y => selectedGroups.Contains(y.GroupId))).ToList();
                        }

                        foreach (var admin in adminUsers)
                        {
                            // The caller is skipped so the person who submitted the task gets no
                            // copy of their own alert.
                            if (user != null && admin.UserId == user.Id) continue;

                            var message = Mailer.GetLiveScanInfectedMessage(request, user, admin.User.Name, logEntry.Name, logEntry);
                            message.Type = MailMessageType.LiveScanInfected;
                            Mailer.AddCompanyLogoLink(message.Links, request, logEntry.Agent?.Device?.CompanyLogoName);
                            mailMessages.Add(message);
                        }
                        await mailer.SendMailMessageList(mailMessages);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"Error with Send Mail {ex.Message} {ex.StackTrace}");
                        LogHelper.Error($"Error with Send Mail {ex.Message} {ex.StackTrace} Inner : {ex.InnerException?.Message}");
                        LogHelper.Error($"Error with Send Mail {ex.Message} {ex.StackTrace} TargetSite : {ex.TargetSite}");
                    }
                }
            }
            else if (taskSubmissionDto.Type == AgentTaskType.ApplyPolicyToAgents)
            {                
                string guidString = taskSubmissionDto.Arguments[0];

                Guid policyId = Guid.Parse(guidString);

                var agents = await dbContext.Agents.Include(x => x.Device).Where(x => selectedAgents.Contains(x.Id)).Include(x => x.Group).ToListAsync();
                var agentGroupGroupedAgents = agents.GroupBy(x => x.GroupId).ToList();
                // user is dereferenced without a null check; the default null argument makes this
                // branch throw, and the outer catch logs it with nothing saved.
                var localUser = await dbContext.Users.FirstOrDefaultAsync(x => x.Id == user.Id);

                // For administrators every GroupPolicies row of this policy anywhere under the
                // current group, the group itself included, is reassigned to the current group
                // before agents are moved.
                if (localUser.UserType == UserType.Administrator)
                {
                    var subGroups = await dbContext.GroupGetAllChildren(user.CurrentSelectedGroupId);
                    subGroups.Add(user.CurrentSelectedGroupId);
                    var policyGroups = await dbContext.GroupPolicies.Where(x => x.PolicyId == policyId && subGroups.Contains(x.GroupId)).ToListAsync();

                    foreach (var policyGroup in policyGroups)
                    {
                        policyGroup.GroupId = user.CurrentSelectedGroupId;
                        dbContext.GroupPolicies.Update(policyGroup);
                    }
                }

                // Only the first matching selected group is used as the target; further selected
                // groups are ignored, and with none found the agents stay where they are.
                var group = await dbContext.Groups.Include(x => x.GroupPolicies).Where(x => selectedGroups.Contains(x.Id)).FirstOrDefaultAsync();

                if (group != null)
                {
                    foreach (var groupAgent in agentGroupGroupedAgents)
                    {

                        // Agents are reloaded per original group and tracked again, so the final
                        // SaveChangesAsync after the branches writes both the policy and the agent
                        // group changes.
                        await dbContext.Agents.Where(x => x.GroupId == groupAgent.Key && selectedAgents.Contains(x.Id))
                            .ForEachAsync(x =>
                            {
                                x.GroupId = group.Id; x.Group = group;
                                dbContext.Update(x);
                            });
                    }
                }
            }
            else if (taskSubmissionDto.Type == AgentTaskType.RemoveAgentFromUpdateManager)
            {
                var agent = await dbContext.Agents
                    .Include(x => x.Group)
                    .Include(x => x.Device)
                    .FirstOrDefaultAsync(x => x.Id == selectedAgents[0]);
                // The update-manager link is matched on AgentId equal to the agent's GroupId, not
                // its Id; if nothing matches, Remove gets null and the outer catch swallows the
                // error.
                dbContext.GroupSoftwareUpdateManager.Remove(dbContext.GroupSoftwareUpdateManager.FirstOrDefault(x =>
                    x.UpdateManagerAgentId == selectedAgents[0] && x.AgentId == agent.GroupId));
                dbContext.SaveChanges();
                // The group cache is cleared only after the removal is saved, so readers never see
                // the old link once the cache rebuilds.
                CacheHelper.ResetGroups();
            }
            else if (taskSubmissionDto.Type == AgentTaskType.UploadAssessmentInventory) {
                // The inventory counts as successful only when the JSON text starts exactly with
                // {"success":true; other spacing or key order is treated as failure.
                var stat = taskSubmissionDto.Parameters.StartsWith("{\"success\":true");
                if (stat) {
                    await dbContext.SaveChangesAsync();
                }
            }
            await dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Error($"Error in CreateTask {ex.Message} {ex.StackTrace}");
            throw;
        }
    }
}
