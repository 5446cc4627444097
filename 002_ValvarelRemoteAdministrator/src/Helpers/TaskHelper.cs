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
    private static IMapper _mapper;

    public static void Init(IMapper mapper)
    {
        _mapper = mapper;
    }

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
                    await dbContext.FileScanLogEntries.AddAsync(CreateScanFileEntry(agent, taskSubmissionDto.Parameters), default);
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
                            // logEntry is read here even when the branch above added a fresh entry
                            // instead, in which case it is null and the throw lands in the catch
                            // below, so no mail goes out for new detections.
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
        }
    }

    internal static async Task InsertTaskInternal(ValvarelDbContext dbContext, HttpRequest request, ApiClientTaskSubmissionDto apiClientTaskSubmissionDto, Guid[] agentIdArray, Guid? userId = null)
    {
        TaskSubmissionDto taskSubmissionDto = new TaskSubmissionDto(apiClientTaskSubmissionDto);
        await InsertTaskInternal(dbContext, request, taskSubmissionDto, agentIdArray, userId);
    }

    internal static async Task InsertTaskFromAnotherTask(TaskSubmissionDto value, Guid[] agentIdArray, Guid? createdByUserId)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
        optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
        using var dbContext = new ValvarelDbContext(optionsBuilder.Options);
        var now = DateTime.UtcNow;
        var parameters = value.Parameters;
        // Keys are lower-cased by plain text replacement, so every occurrence of these words
        // anywhere in the arguments is rewritten, not only property names. Here Parameters must
        // not be null.
        parameters = parameters.Replace("Filepaths", "filepaths");
        parameters = parameters.Replace("DefaultPassword", "defaultPassword");
        var task = new AgentTask();
        // Any existing task of the same type is reused as the parent, so its stored arguments and
        // creator are kept and the new parameters go only into the subtasks.
        var byType = await dbContext.AgentTasks.FirstOrDefaultAsync(x => x.Type == value.Type);
        if (byType == null)
        {
            task.Id = Guid.NewGuid();
            task.Type = value.Type;
            task.Arguments = parameters;
            task.CreatedByUserId = createdByUserId;
            await dbContext.AgentTasks.AddAsync(task);
            await dbContext.SaveChangesAsync();
        }
        else
        {
            task = byType;
        }
        var agentSubtaskList = new List<AgentSubtask>();
        foreach (var agentId in agentIdArray)
        {
            var taskSubTask = new AgentSubtask
            {
                Id = Guid.NewGuid(),
                UserId = null,
                TaskId = task.Id,
                AgentId = agentId,
                Type = task.Type,
                Arguments = parameters,
                State = AgentTaskState.Queued,
                QueuedTime = now
            };
            agentSubtaskList.Add(taskSubTask);
            // When Redis is in use each subtask is also cached by agent before the database
            // insert, so a failed insert can leave cached subtasks with no row.
            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.SetAgentSubTaskWithAgentId(agentId, taskSubTask);
            }
        }
        await dbContext.AgentSubtasks.AddRangeAsync(agentSubtaskList);
        await dbContext.SaveChangesAsync();
        foreach (var agentId in agentIdArray)
        {
            var agent = await dbContext.Agents
                .Include(x => x.Device)
                .FirstOrDefaultAsync(x => x.Id == agentId);
            // Agents that are missing or have no device token are not pushed; only iOS and Android
            // devices get a wake-up push, others pick the subtask up from the queue.
            if (string.IsNullOrEmpty(agent?.Device.DeviceToken))
                continue;
            if (agent.Device.PlatformType == DevicePlatform.Ios || agent.Device.PlatformType == DevicePlatform.Android)
            {
                SendMobilePush.PushTask(dbContext, agent, null);
            }
        }
    }

    internal static async Task InsertTaskInternal(ValvarelDbContext dbContext, HttpRequest request, TaskSubmissionDto value, Guid[] agentIdArray, Guid? userId = null)
    {
        var now = DateTime.UtcNow;
        var parameters = value.Parameters;
        parameters = parameters?.Replace("Filepaths", "filepaths");
        parameters = parameters?.Replace("DefaultPassword", "defaultPassword");
        var task = new AgentTask
        {
            Id = Guid.NewGuid(),
            Type = value.Type,
            CreatedByUserId = userId,
            Arguments = parameters
        };
        await dbContext.AgentTasks.AddAsync(task);
        await dbContext.SaveChangesAsync();
        var agentSubtaskList = new List<AgentSubtask>();
        foreach (var agentId in agentIdArray)
        {
            // A missing agent id throws on agent.Device here, after the parent task is already
            // saved.
            var agent = await dbContext.Agents
                .Include(x => x.Device)
                .FirstOrDefaultAsync(x => x.Id == agentId);

            // iOS agents get no subtask for LinuxIp or RunScript, yet the parent task is still
            // recorded.
            if (agent.Device.PlatformType == DevicePlatform.Ios && (task.Type == AgentTaskType.LinuxIp ||
                task.Type == AgentTaskType.RunScript))
            {
                continue;
            }

            var args = task.Arguments;
            if (value.Type == AgentTaskType.ProductActivation)
            {
                // ProductActivation arguments are a JSON array of {agentId, productId}; each
                // agent's subtask carries only its own product, e.g. [{"agentId":A,"productId":7}]
                // gives A the arguments {"productId":7}. An agent missing from the array throws on
                // null.
                var productId = Array.Find(JsonConvert.DeserializeObject<dynamic[]>(task.Arguments), x => x.agentId == agentId).productId;
                args = JsonConvert.SerializeObject(new { productId });
            }
            var agentSubtask = new AgentSubtask
            {
                Id = Guid.NewGuid(),
                UserId = null,
                TaskId = task.Id,
                AgentId = agentId,
                Type = task.Type,
                Arguments = args,
                State = AgentTaskState.Queued,
                QueuedTime = now
            };
            agentSubtaskList.Add(agentSubtask);

            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.SetAgentSubTaskWithAgentId(agentId, agentSubtask);
            }
        }
        await dbContext.AgentSubtasks.AddRangeAsync(agentSubtaskList);
        await dbContext.SaveChangesAsync();
        foreach (var agentId in agentIdArray)
        {
            var agent = await dbContext.Agents
                .Include(x => x.Device)
                .FirstOrDefaultAsync(x => x.Id == agentId);

            if (string.IsNullOrEmpty(agent?.Device.DeviceToken))
                continue;

            if (agent.Device.PlatformType == DevicePlatform.Ios || agent.Device.PlatformType == DevicePlatform.Android)
            {
                SendMobilePush.PushTask(dbContext, agent, request);
            }
        }
    }

    internal static async Task<ServerTask> GetServerTaskValue(ValvarelDbContext dbContext, User user, ReportType reportType, bool isSelectedGroups, ReportExportType reportExportType = ReportExportType.Pdf, bool isMail = false, GraphicalReportType graphicalReport = GraphicalReportType.Undefined, string reportTemplateName = "")
    {
        // Any culture other than exactly "en", null included, yields Turkish names.
        Language language = (user?.Culture == "en" ? Language.English : Language.Turkish);
        var name = ServerTaskHelper.GenerateFileName(language, reportType, reportExportType, isSelectedGroups, graphicalReport, reportTemplateName);
        if (isMail)
            name = language == Language.English ? "Mail_" + name : "E-Posta_" + name;
        // user is dereferenced here, so a null user passes the culture check above but fails at
        // this line.
        var serverTask = ServerTaskHelper.CreateServerTask(name, ServerTaskStatus.Preparing, ServerTaskType.Report, string.Empty, user.Id);
        serverTask.CreatedByUserId = user.Id;
        await dbContext.ServerTasks.AddAsync(serverTask);
        await dbContext.SaveChangesAsync();
        return serverTask;
    }

    internal static async Task CreateReport(ReportCreation reportCreation, User user, string reportTemplateName = "")
    {
        reportCreation.Culture = user?.Culture == "en" ? Language.English : Language.Turkish;
        // Report building is deferred by five seconds on the workflow scheduler, so this returns
        // before the report exists and its errors never reach the caller.
        WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () => { await ValvarelReporter.BeginReportCreation(reportCreation, user?.Culture, reportTemplateName); }, true);
    }

    /// <summary>
    /// Unknown actions and None both map to an empty string; anything other than English gets the
    /// Turkish label.
    /// </summary>
    public static string GetActionType(ScanAction action, Language culture) => action switch
    {
        ScanAction.None => string.Empty,
        ScanAction.Quarantine => culture == Language.English ? "Quarantine" : "Karantina",
        ScanAction.Delete => culture == Language.English ? "Delete" : "Sil",
        ScanAction.Restore => culture == Language.English ? "Restore" : "Geri yükle",
        ScanAction.AddToWhitelist => culture == Language.English ? "Add to whitelist" : "Tarama dışı bırak",
        ScanAction.NoAction => culture == Language.English ? "No Action" : "Eylem Yok",
        ScanAction.Blocked => culture == Language.English ? "Blocked" : "Engellendi",
        _ => string.Empty,
    };
}
