using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Stubs;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Agent tasks, server tasks, reports, scheduled tasks and report templates, through the started
/// console server as the console calls them; results read back through the jobs' own list and get
/// endpoints, and the agent's queue in the database and Redis, where the agent service takes it.
/// </summary>
[Collection("console")]
public class TasksControllerTests
{
    private readonly ConsoleServer _server;

    public TasksControllerTests(ConsoleServer server) => _server = server;

    private static StringContent Json(object body) => ConsoleServer.Json(body);

    private static readonly Guid TaskGroupId = Guid.NewGuid();

    /// <summary>
    /// One of three agents on devices of a static group of their own, as an agent's registration
    /// leaves them, written with the program's entities the first time it is asked for.
    /// </summary>
    private Agent SeededAgent(int skip = 0)
    {
        using var db = _server.Database.Context();
        lock (typeof(TasksControllerTests))
        {
            if (!db.Groups.Any(x => x.Id == TaskGroupId))
            {
                var now = DateTime.UtcNow;
                db.Groups.Add(new Group { Id = TaskGroupId, Name = "tasks-group", Type = GroupType.Normal, CreationTime = now, ModificationTime = now });
                for (var i = 0; i < 3; i++)
                {
                    var device = new Device { Id = Guid.NewGuid(), GroupId = TaskGroupId, Name = $"TASK-PC-{i}", UniqueId = Guid.NewGuid().ToString(), LastSeenTime = now, CreationTime = now, ModificationTime = now };
                    db.AddRange(device, new Agent { Id = Guid.NewGuid(), DeviceId = device.Id, Type = AgentType.EndpointSecurity, State = AgentState.Running, LastSeenTime = now, CreationTime = now, ModificationTime = now });
                }
                db.SaveChanges();
            }
        }
        return db.Agents.Include(x => x.Device).Where(x => x.Device.GroupId == TaskGroupId).OrderBy(x => x.Id).Skip(skip).First();
    }

    /// <summary>The report server tasks as the console lists them (DataTables paging).</summary>
    private static Task<JArray> ServerTasks(HttpClient client) =>
        ConsoleServer.RowsAsync(client, "api/Tasks/Report/servertasks?draw=1&start=0&length=500");

    /// <summary>The newest report server task once it no longer waits or runs.</summary>
    internal static Task<JToken> NewestReport(HttpClient client, DateTime after, string extension) => ConsoleServer.WaitFor(
        async () => (await ServerTasks(client)).FirstOrDefault(x => (DateTime)x["creationTime"] >= after && ((string)x["name"]).EndsWith(extension)),
        x => x != null && (int)x["status"] >= (int)ServerTaskStatus.Finished);

    [Fact]
    public async Task AgentTaskIsQueuedForTheDeviceInDatabaseAndRedisAndCancelled()
    {
        var client = await _server.SignInAsync();
        var agent = SeededAgent();

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Tasks", Json(new { deviceId = agent.DeviceId, type = AgentTaskType.QuickScan })));

        using var db = _server.Database.Context();
        var subtask = db.AgentSubtasks.Single(x => x.AgentId == agent.Id && x.Type == AgentTaskType.QuickScan && x.State == AgentTaskState.Queued);
        var redis = (await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379")).GetDatabase((int)RedisDatabaseIndex.AgentSubTasksWithAgentId);
        Assert.Contains(subtask.Id.ToString(), (string)await redis.StringGetAsync(agent.Id.ToString()));

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Tasks/cancel", Json(new { taskId = subtask.TaskId })));
        db.ChangeTracker.Clear();
        Assert.Equal(AgentTaskState.Cancelled, db.AgentSubtasks.Single(x => x.Id == subtask.Id).State);
        var queued = JArray.Parse(await redis.StringGetAsync(agent.Id.ToString()));
        Assert.Equal((int)AgentTaskState.Cancelled, (int)queued.Single(x => (string)x["Id"] == subtask.Id.ToString())["State"]);
    }

    [Fact]
    public async Task AgentTaskForAGroupIsQueuedForEveryAgentOfItsDevices()
    {
        var client = await _server.SignInAsync();
        var groupId = SeededAgent().Device.GroupId.Value;

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Tasks", Json(new { type = AgentTaskType.Update, selectedGroups = new[] { groupId } })));

        using var db = _server.Database.Context();
        var inGroup = db.Agents.Where(x => x.Device.GroupId == groupId).Select(x => x.Id).ToList();
        var task = db.AgentTasks.Include(x => x.Subtasks).Single(x => x.Type == AgentTaskType.Update);
        Assert.All(inGroup, id => Assert.Contains(task.Subtasks, s => s.AgentId == id));
    }

    [Theory]
    [InlineData("{\"deviceId\":\"7e57d1ce-0000-4000-8000-000000000001\",\"type\":5}")]
    [InlineData("{\"type\":9,\"agentId\":\"7e57d1ce-0000-4000-8000-000000000001\"}")]
    public async Task AgentTaskForAnUnknownDeviceOrWithoutItsQuarantineIdIsRefused(string body)
    {
        var client = await _server.SignInAsync();
        var response = await client.PostAsync("api/Tasks", new StringContent(body, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
    }

    [Fact]
    public async Task QuarantineActionIsQueuedForTheFileAndARefusedOneLeavesTheFileQuarantined()
    {
        var client = await _server.SignInAsync();
        var agent = SeededAgent(2);
        var threat = new Threat { Id = Guid.NewGuid(), Name = "Tasks.File", ThreatType = ThreatType.File };
        var file = new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = agent.Id, ThreatId = threat.Id, DetectedAt = DateTime.UtcNow, Location = "c:\\q.exe", Fingerprint = "ab", Size = 1, Action = ScanAction.Quarantine, UniqueId = Guid.NewGuid() };
        using (var db = _server.Database.Context())
        {
            db.AddRange(threat, file);
            db.SaveChanges();
        }
        var parameters = JsonConvert.SerializeObject(new { file.UniqueId, SuggestedAction = ScanAction.Delete });

        var refused = await client.PostAsync("api/Tasks", Json(new { type = AgentTaskType.Quarantine, quarantineId = file.Id, parameters }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        using (var db = _server.Database.Context())
            Assert.Equal(ScanAction.Quarantine, db.FileScanLogEntries.Single(x => x.Id == file.Id).Action);

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Tasks", Json(new { type = AgentTaskType.Quarantine, quarantineId = file.Id, agentId = agent.Id, parameters })));
        using (var db = _server.Database.Context())
        {
            Assert.Equal(ScanAction.Delete, db.FileScanLogEntries.Single(x => x.Id == file.Id).Action);
            Assert.True(db.AgentSubtasks.Any(x => x.AgentId == agent.Id && x.Type == AgentTaskType.Quarantine));
            // The public API's lists of this server are read as empty.
            db.RemoveRange(db.FileScanLogEntries.Single(x => x.Id == file.Id), db.Threats.Single(x => x.Id == threat.Id));
            db.SaveChanges();
        }
    }

    [Theory]
    [InlineData(ReportExportType.Csv, ".csv")]
    [InlineData(ReportExportType.Excel, ".xlsx")]
    [InlineData(ReportExportType.Html, ".html")]
    [InlineData(ReportExportType.Pdf, ".pdf")]
    public async Task ReportIsBuiltListedAndDownloaded(ReportExportType type, string extension)
    {
        var client = await _server.SignInAsync();
        var start = DateTime.UtcNow.AddSeconds(-1);
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Tasks/Devices/createReport", Json(new { reportExportType = type })));

        var task = await NewestReport(client, start, extension);
        Assert.Equal((int)ServerTaskStatus.Finished, (int)task["status"]);
        var bytes = await client.GetByteArrayAsync($"api/Tasks/{task["id"]}/downloadReport");
        var text = Encoding.UTF8.GetString(bytes);
        var device = SeededAgent().Device.Name;
        switch (type)
        {
            case ReportExportType.Csv: Assert.Contains("Device Name", text); Assert.Contains(device, text); break;
            case ReportExportType.Html: Assert.Contains("<h1>Devices</h1>", text); Assert.Contains(device, text); break;
            case ReportExportType.Pdf: Assert.StartsWith("%PDF", text); break;
            default: Assert.Contains("xl/worksheets/sheet1.xml", new ZipArchive(new MemoryStream(bytes)).Entries.Select(x => x.FullName)); break;
        }
    }

    [Fact]
    public async Task CustomAndGraphicalReportsAreBuilt()
    {
        var client = await _server.SignInAsync();
        var start = DateTime.UtcNow.AddSeconds(-1);
        await client.PostAsync("api/Tasks/createCustomReport", Json(new { reportTypes = new[] { 6, 7 }, reportExportType = ReportExportType.Excel }));
        await client.PostAsync("api/Tasks/LastConnection/createGraphicalReport?graphicalReportType=3", Json(new { reportExportType = ReportExportType.Html }));

        var custom = await NewestReport(client, start, ".zip");
        var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync($"api/Tasks/{custom["id"]}/downloadReport")));
        Assert.Equal(2, zip.Entries.Count(x => x.Name.EndsWith(".xlsx")));
        var graph = await NewestReport(client, start, ".html");
        Assert.Equal((int)ServerTaskStatus.Finished, (int)graph["status"]);
        Assert.Contains("<canvas id=\"buyers\"", await client.GetStringAsync($"api/Tasks/{graph["id"]}/downloadReport"));
    }

    [Fact]
    public async Task RemoteInstallCallbacksSetTheServerTaskWhichIsThenRemoved()
    {
        var client = await _server.SignInAsync();
        var start = DateTime.UtcNow.AddSeconds(-1);
        await client.PostAsync("api/Tasks/Agents/createReport", Json(new { reportExportType = ReportExportType.Csv }));
        var id = (string)(await NewestReport(client, start, ".csv"))["id"];
        Func<Task<JToken>> listed = async () => (await ServerTasks(client)).SingleOrDefault(x => (string)x["id"] == id);

        using var anonymous = _server.Client();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsync($"api/Tasks/{id}/1603/setServerTaskErrorCode", Json(new { }))).StatusCode);
        Assert.Equal("1603", (string)(await listed())["errorMessage"]);
        Assert.Equal((int)ServerTaskStatus.Failed, (int)(await listed())["status"]);
        await anonymous.PostAsync($"api/Tasks/{id}/0/setServerTaskErrorCode", Json(new { }));
        Assert.Equal((int)ServerTaskStatus.Finished, (int)(await listed())["status"]);
        await anonymous.PostAsync($"api/Tasks/{id}/remoteInstallationTaskError", Json("Access denied"));
        Assert.Equal("Access denied", (string)(await listed())["errorMessage"]);
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.PostAsync($"api/Tasks/{Guid.NewGuid()}/ProductNotInstalled/setServerTaskErrorCode", Json(new { }))).StatusCode);

        await client.DeleteAsync($"api/Tasks/{id}");
        Assert.Null(await listed());
    }

    [Fact]
    public async Task LocationSsnStatusAndQuarantineFileOfADevice()
    {
        var client = await _server.SignInAsync();
        var agent = SeededAgent(1);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Tasks/updateLocation/{agent.DeviceId}")).StatusCode);
        using (var db = _server.Database.Context())
        {
            db.DeviceLocations.Add(new DeviceLocation { Id = Guid.NewGuid(), DeviceId = agent.DeviceId, Latitude = 41.01, Longitude = 28.97, CreationTime = DateTime.UtcNow, ModificationTime = DateTime.UtcNow });
            db.SaveChanges();
        }
        var location = await ConsoleServer.ReadAsync(await client.GetAsync($"api/Tasks/updateLocation/{agent.DeviceId}"));
        Assert.Equal(41.01, (double)location["latitude"]);
        // A desktop device has no mobile agent, so it has no SSN-lock status.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Tasks/{agent.DeviceId}/getSsnStatus/{(int)AgentTaskType.EnableSsnLock}")).StatusCode);

        // The quarantined file the agent uploads to the agent service is served by the console (one program folder).
        var upload = new MultipartFormDataContent { { new StringContent("zipped file"), "file", "q1.zip" } };
        Assert.Equal("true", await (await _server.Agent.Send(HttpMethod.Post, $"api/Agents/{agent.Id}/uploadQuarantineFiles", upload)).Content.ReadAsStringAsync());
        var query = $"deviceName={agent.Device.Name}&agentId={agent.Id}&uniqueId=";
        Assert.Equal("zipped file", await client.GetStringAsync($"api/Tasks/downloadQuarantineFile?{query}q1"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Tasks/downloadQuarantineFile?{query}..%2F..%2F..%2Fappsettings.json")).StatusCode);
    }

    [Fact]
    public async Task MobileLinkIsMailedThroughTheStoredMailSettingAndExceptionLogsGoToTheAnalysisService()
    {
        var client = await _server.SignInAsync();
        var mailed = await client.PostAsync("api/Tasks/sendMobileLinkViaMail", Json(new { mailTo = "mobile-user@example.test" }));
        Assert.True(mailed.IsSuccessStatusCode, await mailed.Content.ReadAsStringAsync());
        Assert.NotNull(await ConsoleServer.WaitFor(() => Task.FromResult(Record.Exception(() => _server.LastMailTo("mobile-user@example.test")) == null ? "mail" : null), x => x != null));

        var start = DateTime.UtcNow.AddSeconds(-1);
        await client.PostAsync("api/Tasks/Devices/createReport", Json(new { reportExportType = ReportExportType.Csv }));
        var id = (await NewestReport(client, start, ".csv"))["id"];
        // The shipped settings point the vendor URL at 127.0.0.1:7599, where the stand-in answers.
        VendorCloud cloud = null;
        try { cloud = VendorCloud.Start(7599); } catch (HttpListenerException) { }
        using (cloud)
            Assert.Equal("true", await (await client.PostAsync($"api/Tasks/{id}/shareExceptionLogsWithCSN", null)).Content.ReadAsStringAsync());
    }

    private static object ScheduledTask(string name, int taskType, bool startImmediately, Guid deviceId, DateTime end) => new
    {
        name,
        properties = new { taskType, timeType = (int)TimeType.Day, startDate = DateTime.UtcNow, endDate = end, hour = 3, minute = 0, startImmediately, appName = " Scanner " },
        selectedDevices = deviceId.ToString(),
        selectedGroups = ""
    };

    [Fact]
    public async Task ScheduledTaskIsCreatedEditedDisabledRunAndDeleted()
    {
        var client = await _server.SignInAsync();
        var agent = SeededAgent(2);
        var end = DateTime.UtcNow.AddYears(1);
        await ConsoleServer.ReadAsync(await client.PostAsync("api/ScheduledTasks", Json(ScheduledTask("Nightly scan", (int)AgentTaskType.FullScan, true, agent.DeviceId, end))));

        var list = await ConsoleServer.RowsAsync(client, "api/ScheduledTasks?draw=1&start=0&length=100");
        var id = (string)list.Single(x => (string)x["name"] == "Nightly scan")["id"];
        // Started at once, one time only: the agent's full scan is queued once.
        Func<int> fullScans = () => { using var db = _server.Database.Context(); return db.AgentSubtasks.Count(x => x.AgentId == agent.Id && x.Type == AgentTaskType.FullScan); };
        Assert.Equal(1, await ConsoleServer.WaitFor(() => Task.FromResult(fullScans()), n => n > 0));
        await Task.Delay(2000);
        Assert.Equal(1, fullScans());

        await client.PutAsync($"api/ScheduledTasks/{id}", Json(ScheduledTask("Weekly scan", (int)AgentTaskType.QuickScan, false, agent.DeviceId, end)));
        var task = await ConsoleServer.ReadAsync(await client.GetAsync($"api/ScheduledTasks/{id}"));
        Assert.Equal("Weekly scan", (string)task["name"]);
        Assert.Equal((int)AgentTaskType.QuickScan, (int)task["properties"][0]["taskType"]);
        // The strings of a nested object are trimmed as the top-level ones are.
        Assert.Equal("Scanner", (string)task["properties"][0]["appName"]);
        Assert.Equal(agent.DeviceId.ToString(), (string)(await ConsoleServer.ReadAsync(await client.GetAsync($"api/ScheduledTasks/getSelectedDevices/{id}")))[0]);
        Assert.Empty((JArray)await ConsoleServer.ReadAsync(await client.GetAsync($"api/ScheduledTasks/getSelectedGroups/{id}")));
        // An update refused for want of devices keeps the devices the task had.
        var refused = await client.PutAsync($"api/ScheduledTasks/{id}", Json(new { name = "Weekly scan", properties = new { taskType = (int)AgentTaskType.QuickScan, timeType = (int)TimeType.Day, startDate = DateTime.UtcNow, endDate = end, hour = 3, minute = 0, startImmediately = true }, selectedDevices = "", selectedGroups = "" }));
        Assert.Equal("NoDeviceOrGroupExist", await refused.Content.ReadAsStringAsync());
        Assert.Equal(agent.DeviceId.ToString(), (string)(await ConsoleServer.ReadAsync(await client.GetAsync($"api/ScheduledTasks/getSelectedDevices/{id}")))[0]);

        await ConsoleServer.ReadAsync(await client.PutAsync($"api/ScheduledTasks/{id}/false/setTaskState", Json(new { })));
        Assert.False((bool)(await ConsoleServer.ReadAsync(await client.GetAsync($"api/ScheduledTasks/{id}")))["isActive"]);

        await ConsoleServer.ReadAsync(await client.PostAsync($"api/ScheduledTasks/{id}/runImmediately", Json(new { })));
        using (var db = _server.Database.Context())
            Assert.Equal(1, await ConsoleServer.WaitFor(() => Task.FromResult(db.AgentSubtasks.Count(x => x.AgentId == agent.Id && x.Type == AgentTaskType.QuickScan)), n => n > 0));

        await client.DeleteAsync($"api/ScheduledTasks/{id}");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/ScheduledTasks/{id}")).StatusCode);
    }

    [Fact]
    public async Task ScheduledTaskPastItsEndIsNotEnabledAgainAndAnUnknownLdapServerFailsItsCheck()
    {
        var client = await _server.SignInAsync();
        await ConsoleServer.ReadAsync(await client.PostAsync("api/ScheduledTasks", Json(ScheduledTask("Ended scan", (int)AgentTaskType.QuickScan, false, SeededAgent().DeviceId, DateTime.UtcNow.AddDays(-1)))));
        var list = await ConsoleServer.RowsAsync(client, "api/ScheduledTasks?draw=1&start=0&length=100");
        var id = (string)list.Single(x => (string)x["name"] == "Ended scan")["id"];

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"api/ScheduledTasks/{id}/false/setTaskState", Json(new { }))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync($"api/ScheduledTasks/{id}/true/setTaskState", Json(new { }))).StatusCode);
        Assert.False((bool)(await ConsoleServer.ReadAsync(await client.GetAsync($"api/ScheduledTasks/{id}")))["isActive"]);

        var check = await ConsoleServer.ReadAsync(await client.PostAsync("api/ScheduledTasks/checkLdapConnection", Json(new { valvarelServerId = Guid.NewGuid() })));
        Assert.False((bool)check["isSucceeded"]);
    }

    [Theory]
    [InlineData(TimeType.Day, 3, "2026-06-10T02:59:00Z", "2026-06-09T03:00:00Z", false)]
    [InlineData(TimeType.Day, 3, "2026-06-10T03:00:00Z", "2026-06-09T03:00:00Z", true)]
    [InlineData(TimeType.Day, 3, "2026-06-10T05:00:00Z", "2026-06-10T03:00:00Z", false)]
    [InlineData(TimeType.Hour, 2, "2026-06-10T05:00:00Z", "2026-06-10T03:30:00Z", false)]
    [InlineData(TimeType.Hour, 2, "2026-06-10T05:30:00Z", "2026-06-10T03:30:00Z", true)]
    [InlineData(TimeType.Week, 3, "2026-06-09T04:00:00Z", "2026-06-02T04:00:00Z", true)]
    [InlineData(TimeType.Week, 3, "2026-06-10T04:00:00Z", "2026-06-02T04:00:00Z", false)]
    public void RunnerStartsATaskWhenItsTimeHasCome(TimeType timeType, int hour, string now, string lastRun, bool due)
    {
        var prop = new ScheduledTaskProperty { TimeType = timeType, Hour = hour, WeekType = ScheduledWeekType.Tuesday, StartDate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        Assert.Equal(due, ScheduledTaskStarter.IsDue(prop, DateTime.Parse(lastRun).ToUniversalTime(), DateTime.Parse(now).ToUniversalTime()));
        prop.EndDate = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.False(ScheduledTaskStarter.IsDue(prop, DateTime.Parse(lastRun).ToUniversalTime(), DateTime.Parse(now).ToUniversalTime()));
    }

    [Fact]
    public async Task ReportTemplateIsCreatedEditedRunAndDeleted()
    {
        var client = await _server.SignInAsync();
        await ConsoleServer.ReadAsync(await client.PostAsync("api/ReportTemplates", Json(new
        {
            reportTemplateInfo = new { name = "Connections", description = "d", sumOfReportTypeId = (long)ReportTypeFlag.LastConnection },
            reportExportType = ReportExportType.Html
        })));
        Func<Task<JToken>> listed = async () => (await ConsoleServer.RowsAsync(client, "api/ReportTemplates?draw=1&start=0&length=100"))
            .SingleOrDefault(x => ((string)x["name"]).StartsWith("Connections"));
        var id = (string)(await listed())["id"];

        await ConsoleServer.ReadAsync(await client.PutAsync("api/ReportTemplates", Json(new
        {
            reportItemId = id,
            reportTemplateInfo = new { name = "Connections weekly", description = "d", sumOfReportTypeId = (long)ReportTypeFlag.LastConnection },
            reportExportType = ReportExportType.Html
        })));
        Assert.Equal("Connections weekly", (string)(await listed())["name"]);

        var start = DateTime.UtcNow.AddSeconds(-1);
        await ConsoleServer.ReadAsync(await client.PostAsync($"api/ReportTemplates/reportTask/{id}?reportExportType=5", Json(new { reportExportType = ReportExportType.Html })));
        await ConsoleServer.ReadAsync(await client.PostAsync($"api/ReportTemplates/{id}/createGraphicalReport/Bar", Json(new { })));
        var report = await NewestReport(client, start, ".html");
        Assert.Equal((int)ServerTaskStatus.Finished, (int)report["status"]);

        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/ReportTemplates/{id}"));
        Assert.Null(await listed());
    }
}
