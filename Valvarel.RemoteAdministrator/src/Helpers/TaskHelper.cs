/*
 * Records agent tasks in the database, each with one queued subtask per target agent. Each subtask
 * is also written to Redis when Redis is in use. Once the subtasks are saved, a push notification
 * goes to every iOS or Android agent whose device has a token. Both insert paths follow the same
 * order: save the parent task, save all subtasks in one batch, then send pushes. The same class
 * also records waiting report server tasks, schedules report building and turns scan actions into
 * English or Turkish labels.
 */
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
    /// <summary>
    /// Static and shared by every caller of this class; it is assigned only by Init.
    /// </summary>
    private static IMapper _mapper;

    public static void Init(IMapper mapper)
    {
        _mapper = mapper;
    }

    /// <summary>
    /// Converts the API client submission to a TaskSubmissionDto and hands it to the other overload
    /// with the same context, request and user.
    /// </summary>
    internal static async Task InsertTaskInternal(ValvarelDbContext dbContext, HttpRequest request, ApiClientTaskSubmissionDto apiClientTaskSubmissionDto, Guid[] agentIdArray, Guid? userId = null)
    {
        TaskSubmissionDto taskSubmissionDto = new TaskSubmissionDto(apiClientTaskSubmissionDto);
        await InsertTaskInternal(dbContext, request, taskSubmissionDto, agentIdArray, userId);
    }

    /// <summary>
    /// Builds and disposes its own context from the web host connection string instead of taking
    /// one from the caller. If a task of the same type already exists, that task is reused. In that
    /// case the new subtasks carry the new parameters, but the parent keeps its stored Arguments.
    /// </summary>
    internal static async Task InsertTaskFromAnotherTask(TaskSubmissionDto value, Guid[] agentIdArray, Guid? createdByUserId)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
        optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
        using var dbContext = new ValvarelDbContext(optionsBuilder.Options);
        var now = DateTime.UtcNow;
        var parameters = value.Parameters;
        // This is plain text substitution, so matching text inside values changes too. Parameters
        // is not null-checked here, so a null value throws.
        parameters = parameters.Replace("Filepaths", "filepaths");
        parameters = parameters.Replace("DefaultPassword", "defaultPassword");
        var task = new AgentTask();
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
            // The Redis entry is written per subtask, before the batch is saved to the database.
            if (ValvarelWebHost.IsRedisInUse())
            {
                RedisHelper.SetAgentSubTaskWithAgentId(agentId, taskSubTask);
            }
        }
        await dbContext.AgentSubtasks.AddRangeAsync(agentSubtaskList);
        await dbContext.SaveChangesAsync();
        // Agents are reloaded with their Device. Missing agents and devices without a token are
        // skipped, and the push is sent with a null request.
        foreach (var agentId in agentIdArray)
        {
            var agent = await dbContext.Agents
                .Include(x => x.Device)
                .FirstOrDefaultAsync(x => x.Id == agentId);
            if (string.IsNullOrEmpty(agent?.Device.DeviceToken))
                continue;
            if (agent.Device.PlatformType == DevicePlatform.Ios || agent.Device.PlatformType == DevicePlatform.Android)
            {
                SendMobilePush.PushTask(dbContext, agent, null);
            }
        }
    }

    /// <summary>
    /// Always creates a new parent task, unlike InsertTaskFromAnotherTask. A null Parameters value
    /// is passed through as null.
    /// </summary>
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
        // Saved first so that every subtask's TaskId points to a persisted row.
        await dbContext.AgentTasks.AddAsync(task);
        await dbContext.SaveChangesAsync();
        var agentSubtaskList = new List<AgentSubtask>();
        foreach (var agentId in agentIdArray)
        {
            var agent = await dbContext.Agents
                .Include(x => x.Device)
                .FirstOrDefaultAsync(x => x.Id == agentId);

            // iOS agents get no subtask for LinuxIp or RunScript tasks, and are not counted
            // anywhere else.
            if (agent.Device.PlatformType == DevicePlatform.Ios && (task.Type == AgentTaskType.LinuxIp ||
                task.Type == AgentTaskType.RunScript))
            {
                continue;
            }

            var args = task.Arguments;
            if (value.Type == AgentTaskType.ProductActivation)
            {
                // For ProductActivation, the task Arguments is a JSON array of per-agent entries.
                // Only the productId of the entry whose agentId matches is kept. For example,
                // [{agentId:A,productId:5},{agentId:B,productId:7}] gives {"productId":7} for
                // agent B. If no entry matches, Find returns null and reading productId throws.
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
        // A second pass after the save, so pushes are sent only for subtasks that are already
        // stored.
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

    /// <summary>
    /// Only a culture of exactly "en" selects English; a null user or any other culture gives
    /// Turkish. After that, user.Id is read directly, so a null user throws at that point. The
    /// server task is saved as Waiting and returned so the caller can track the report.
    /// </summary>
    internal static async Task<ServerTask> GetServerTaskValue(ValvarelDbContext dbContext, User user, ReportType reportType, bool isSelectedGroups, ReportExportType reportExportType = ReportExportType.Pdf, bool isMail = false, GraphicalReportType graphicalReport = GraphicalReportType.Undefined, string reportTemplateName = "")
    {
        Language language = (user?.Culture == "en" ? Language.English : Language.Turkish);
        var name = ServerTaskHelper.GenerateFileName(language, reportType, reportExportType, isSelectedGroups, graphicalReport, reportTemplateName);
        // Mail reports get a language-specific prefix on the generated file name, for example
        // "Mail_" plus the name in English.
        if (isMail)
            name = language == Language.English ? "Mail_" + name : "E-Posta_" + name;
        var serverTask = ServerTaskHelper.CreateServerTask(name, ServerTaskStatus.Waiting, ServerTaskType.Report, string.Empty, user.Id);
        serverTask.CreatedByUserId = user.Id;
        await dbContext.ServerTasks.AddAsync(serverTask);
        await dbContext.SaveChangesAsync();
        return serverTask;
    }

    /// <summary>
    /// Sets the culture on reportCreation, then schedules BeginReportCreation to run five seconds
    /// later. Nothing inside is awaited, so the method returns before the report is built, and
    /// errors in the report are not seen by the caller.
    /// </summary>
    internal static async Task CreateReport(ReportCreation reportCreation, User user, string reportTemplateName = "")
    {
        reportCreation.Culture = user?.Culture == "en" ? Language.English : Language.Turkish;
        WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () => { await ValvarelReporter.BeginReportCreation(reportCreation, user?.Culture, reportTemplateName); }, true);
    }

    /// <summary>
    /// Unknown actions and Undefined both map to an empty string; anything other than English gets the
    /// Turkish label.
    /// </summary>
    public static string GetActionType(ScanAction action, Language culture) => action switch
    {
        ScanAction.Undefined => string.Empty,
        ScanAction.Quarantine => culture == Language.English ? "Quarantine" : "Karantina",
        ScanAction.Delete => culture == Language.English ? "Delete" : "Sil",
        ScanAction.Restore => culture == Language.English ? "Restore" : "Geri yükle",
        ScanAction.AddWhiteList => culture == Language.English ? "Add to whitelist" : "Tarama dışı bırak",
        ScanAction.NoAction => culture == Language.English ? "No Action" : "Eylem Yok",
        ScanAction.Block => culture == Language.English ? "Blocked" : "Engellendi",
        _ => string.Empty,
    };
}
