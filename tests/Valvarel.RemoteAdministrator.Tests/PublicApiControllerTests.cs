using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Xunit;
using static Valvarel.RemoteAdministrator.Tests.ConsoleServer;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The public API (api/lansara/v1), called with an API key that the console makes (api/ApiAccessTokens).
/// </summary>
[Collection("console")]
public class PublicApiControllerTests
{
    private readonly ConsoleServer _server;

    public PublicApiControllerTests(ConsoleServer server) => _server = server;

    /// <summary>A client that sends a fresh key of the console's administrator as "ApiAuth &lt;key&gt;".</summary>
    internal static async Task<HttpClient> KeyClientAsync(ConsoleServer server)
    {
        var admin = await server.SignInAsync();
        var name = "api-" + Guid.NewGuid().ToString("N");
        await ReadAsync(await admin.PostAsync("api/ApiAccessTokens", Json(new { name, expirationTime = DateTime.UtcNow.AddDays(1) })));
        var keys = await RowsAsync(admin, "api/ApiAccessTokens");
        var client = server.Client();
        client.DefaultRequestHeaders.Add("Authorization", "ApiAuth " + (string)keys.Single(k => (string)k["name"] == name)["token"]);
        return client;
    }

    [Fact]
    public async Task SwaggerListsThePublicApi()
    {
        using var client = _server.Client();
        var paths = (JObject)(await ReadAsync(await client.GetAsync("chomarapi/v1/cmraapi.json")))["paths"];
        Assert.Contains("/api/lansara/v1/devices", paths.Properties().Select(p => p.Name));
        Assert.Contains("/api/lansara/v1/groups/new/static", paths.Properties().Select(p => p.Name));
        Assert.Equal("Groups", (string)paths["/api/lansara/v1/groups"]["get"]["tags"][0]);
    }

    [Fact]
    public async Task StaticGroupIsCreatedEditedAndDeleted()
    {
        using var api = await KeyClientAsync(_server);
        // Sent without a description, a group keeps the model's empty one.
        var created = (string)await ReadAsync(await api.PostAsync("api/lansara/v1/groups/new/static", Json(new { name = "Api static" })));
        var id = Guid.Parse(created.Split(':').Last().Trim());
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("api/lansara/v1/groups/new/dynamic", Json(new { name = "Api range", type = (int)GroupType.IPRange, ipFrom = "10.1.0.1", ipTo = "10.1.0.9" }))).StatusCode);

        var group = await ReadAsync(await api.GetAsync($"api/lansara/v1/groups/{id}"));
        Assert.Contains("Api static", group.ToString());
        Assert.Contains(((JArray)(await ReadAsync(await api.GetAsync("api/lansara/v1/groups/static")))["message"]).Select(g => (string)g["name"]), n => n == "Api static");

        await ReadAsync(await api.PutAsync($"api/lansara/v1/groups/{id}", Json(new { name = "Api renamed", type = 0 })));
        Assert.Contains("Api renamed", (await ReadAsync(await api.GetAsync($"api/lansara/v1/groups/{id}"))).ToString());

        await ReadAsync(await api.DeleteAsync($"api/lansara/v1/groups/{id}"));
        Assert.False((await api.GetAsync($"api/lansara/v1/groups/{id}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task DevicesAndAgentsAreListed()
    {
        using var api = await KeyClientAsync(_server);
        var devices = await ReadAsync(await api.GetAsync("api/lansara/v1/devices?skip=0&limit=10"));
        Assert.NotNull(devices["results"]);
        var agents = await ReadAsync(await api.GetAsync("api/lansara/v1/agents?skip=0&limit=10"));
        Assert.NotNull(agents);
    }

    [Fact]
    public async Task UnknownKeyIsRefused()
    {
        using var client = _server.Client();
        client.DefaultRequestHeaders.Add("Authorization", "ApiAuth not-a-stored-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/lansara/v1/groups")).StatusCode);
    }

    [Theory]
    [InlineData("shared/whitelist/url", "url=https://allowed.example/")]
    [InlineData("shared/blacklist/url", "url=https://blocked.example/")]
    [InlineData("shared/whitelist/file", "fingerprint=0123456789abcdef0123456789abcdef&size=10")]
    [InlineData("shared/blacklist/file", "fingerprint=fedcba9876543210fedcba9876543210&size=20")]
    [InlineData("shared/blacklist/windowsProcess", "windowsProcess=evil.exe")]
    [InlineData("shared/blacklist/linuxProcess", "linuxProcess=evil")]
    public async Task SharedListEntryIsAddedListedAndDeleted(string path, string value)
    {
        using var api = await KeyClientAsync(_server);
        var description = "api-" + Guid.NewGuid().ToString("N");
        await ReadAsync(await api.PostAsync($"api/lansara/v1/{path}?{value}&description={description}", null));

        var entry = await FindAsync(api, path, description);
        Assert.NotNull(entry);

        await ReadAsync(await api.DeleteAsync($"api/lansara/v1/{path}/{entry["id"]}"));
        Assert.Null(await FindAsync(api, path, description));
    }

    private static async Task<JToken> FindAsync(HttpClient api, string path, string text) =>
        ((JArray)(await ReadAsync(await api.GetAsync($"api/lansara/v1/{path}?skip=0&limit=100")))["results"])
            .FirstOrDefault(e => e.ToString().Contains(text));

    [Fact]
    public async Task FirewallRuleIsCreatedAndReadBackBesideThreatScanAndQuarantineLists()
    {
        using var api = await KeyClientAsync(_server);
        var name = "api-rule-" + Guid.NewGuid().ToString("N");
        await ReadAsync(await api.PostAsync("api/lansara/v1/firewallRules/new", Json(new
        {
            name, isActive = true, pfRuleActionType = 1, pfRuleDirectionType = 1, pfRuleProtocolType = 1,
            localPorts = new[] { 8080 }, remotePorts = new int[0], ordinal = 0
        })));
        var rule = ((JArray)(await ReadAsync(await api.GetAsync("api/lansara/v1/firewallRules?skip=0&limit=100")))["results"])
            .Single(r => (string)r["name"] == name);
        Assert.Equal(name, (string)(await ReadAsync(await api.GetAsync($"api/lansara/v1/firewallRules/{rule["id"]}")))["data"]["name"]);

        foreach (var list in new[] { "threats", "scanlogs", "quarantinedFiles" })
            Assert.Empty((JArray)(await ReadAsync(await api.GetAsync($"api/lansara/v1/{list}?skip=0&limit=10")))["results"]);
        Assert.False((await api.PostAsync($"api/lansara/v1/quarantinedFiles/{Guid.NewGuid()}/Delete", null)).IsSuccessStatusCode);

        // an agent's file detection is no network threat of it
        var device = new Device { Id = Guid.NewGuid(), Name = "api-pc", LastSeenTime = DateTime.UtcNow };
        var agent = new Agent { Id = Guid.NewGuid(), DeviceId = device.Id, LastSeenTime = DateTime.UtcNow };
        var threat = new Threat { Id = Guid.NewGuid(), Name = "Api.File", ThreatType = ThreatType.File };
        using (var db = _server.Database.Context())
        {
            db.AddRange(device, agent, threat, new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = agent.Id, ThreatId = threat.Id, DetectedAt = DateTime.UtcNow, Location = "c:\\a.exe" });
            db.SaveChanges();
        }
        JArray Threats(JToken answer) => (JArray)answer["results"];
        Assert.Single(Threats(await ReadAsync(await api.GetAsync($"api/lansara/v1/threats/{agent.Id}/agent?threatType=File&skip=0&limit=10"))));
        Assert.Empty(Threats(await ReadAsync(await api.GetAsync($"api/lansara/v1/threats/{agent.Id}/agent?threatType=NetworkThreat&skip=0&limit=10"))));
    }

    [Fact]
    public async Task ScheduledTaskIsCreatedStoppedStartedRunAndDeleted()
    {
        using var api = await KeyClientAsync(_server);
        var name = "api-backup-" + Guid.NewGuid().ToString("N")[..8];
        await ReadAsync(await api.PostAsync("api/lansara/v1/scheduledTasks/new/databasebackup", Json(new
        {
            name,
            properties = new { timeType = 2, hour = 3, minute = 0, startDate = DateTime.UtcNow.AddDays(1).Ticks }
        })));
        var task = await FindAsync(api, "scheduledTasks", name);
        Assert.NotNull(task);

        foreach (var action in new[] { "stop", "start", "runImmediately" })
            await ReadAsync(await api.PutAsync($"api/lansara/v1/scheduledTasks/{task["id"]}/{action}", null));
        await ReadAsync(await api.DeleteAsync($"api/lansara/v1/scheduledTasks/{task["id"]}"));
        Assert.Null(await FindAsync(api, "scheduledTasks", name));
    }

    /// <summary>
    /// The backup runs SQL Server's BACKUP DATABASE through SqlClient, which reaches no SQL Server
    /// here: its server task, listed and read back through the API, ends Failed.
    /// </summary>
    [Fact]
    public async Task DatabaseBackupRunsAsAServerTask()
    {
        using var api = await KeyClientAsync(_server);
        var id = (string)(await ReadAsync(await api.PostAsync("api/lansara/v1/serverTasks/databaseBackup", null)))["result"]["id"];
        Assert.Contains(((JArray)(await ReadAsync(await api.GetAsync("api/lansara/v1/serverTasks?skip=0&limit=100")))["results"]), t => (string)t["id"] == id);

        JToken task = null;
        for (var i = 0; i < 60 && (int?)task?["status"] is null or 1; i++, await Task.Delay(500))
            task = (await ReadAsync(await api.GetAsync($"api/lansara/v1/serverTasks/{id}")))["data"];
        Assert.Equal(4, (int)task["status"]);

        Assert.False((await api.PostAsync("api/lansara/v1/serverTasks/databaseRestore", null)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task DeviceIsMovedAndClientTasksAreSubmittedToItAndItsGroup()
    {
        using var api = await KeyClientAsync(_server);
        var created = (string)await ReadAsync(await api.PostAsync("api/lansara/v1/groups/new/static", Json(new { name = "Api tasks", description = "tasks" })));
        var groupId = Guid.Parse(created.Split(':').Last().Trim());
        var device = new Device { Id = Guid.NewGuid(), Name = "api-device", PlatformType = DevicePlatform.Linux, LastSeenTime = DateTime.UtcNow };
        var agentId = Guid.NewGuid();
        device.Agents = new[] { new Agent { Id = agentId, Type = AgentType.Agent, AntivirusEngineVersion = "1.0.600" } };
        using (var db = _server.Database.Context())
        {
            db.Devices.Add(device);
            await db.SaveChangesAsync();
        }

        await ReadAsync(await api.PutAsync($"api/lansara/v1/devices/{device.Id}/{groupId}/move", null));
        Assert.Equal(groupId.ToString(), (string)(await ReadAsync(await api.GetAsync($"api/lansara/v1/devices/{device.Id}")))["message"]["groupId"]);

        await ReadAsync(await api.PostAsync("api/lansara/v1/clientTasks/submit", Json(new { type = (int)AgentTaskType.QuickScan, deviceId = device.Id })));
        await ReadAsync(await api.PostAsync("api/lansara/v1/clientTasks/submit", Json(new { type = (int)AgentTaskType.FullScan, groupId })));
        using (var db = _server.Database.Context())
            Assert.Equal(new[] { AgentTaskType.QuickScan, AgentTaskType.FullScan }.OrderBy(t => t),
                db.AgentTasks.Where(t => t.Subtasks.Any(s => s.AgentId == agentId)).Select(t => t.Type).AsEnumerable().OrderBy(t => t));

        Assert.Contains("Bad task type", await (await api.PostAsync("api/lansara/v1/clientTasks/submit", Json(new { type = 0, deviceId = device.Id }))).Content.ReadAsStringAsync());

        // The collection shares one database, whose dashboard counts are read by other tests.
        using (var db = _server.Database.Context())
        {
            db.AgentTasks.RemoveRange(db.AgentTasks.Where(t => t.Subtasks.Any(s => s.AgentId == agentId)));
            db.RemoveRange(db.Set<AgentSubtask>().Where(s => s.AgentId == agentId));
            db.Agents.RemoveRange(db.Agents.Where(a => a.Id == agentId));
            db.Devices.RemoveRange(db.Devices.Where(d => d.Id == device.Id));
            await db.SaveChangesAsync();
        }
    }

    [Fact]
    public async Task CustomReportIsStoredAsAServerTaskAndABuiltReportIsDownloaded()
    {
        using var api = await KeyClientAsync(_server);
        var task = (await ReadAsync(await api.PostAsync("api/lansara/v1/server-tasks", Json(new { reportTypes = new[] { (long)ReportType.Devices }, reportExportType = (int)ReportExportType.JSON }))))["data"];
        var stored = (await ReadAsync(await api.GetAsync($"api/lansara/v1/serverTasks/{task["id"]}")))["data"];
        Assert.Equal((int)ServerTaskType.WebApiJob, (int)stored["type"]);
        Assert.False((await api.GetAsync($"api/lansara/v1/serverTasks/{task["id"]}/downloadReport")).IsSuccessStatusCode);

        Assert.Contains("Report type must be selected", await (await api.PostAsync("api/lansara/v1/server-tasks", Json(new { reportExportType = (int)ReportExportType.JSON }))).Content.ReadAsStringAsync());

        // A report the console builds is downloaded through the API.
        var start = DateTime.UtcNow.AddSeconds(-1);
        var admin = await _server.SignInAsync();
        await ReadAsync(await admin.PostAsync("api/Tasks/Devices/createReport", Json(new { reportExportType = ReportExportType.Csv })));
        var report = await TasksControllerTests.NewestReport(admin, start, ".csv");
        Assert.Equal((int)ServerTaskStatus.Finished, (int)report["status"]);
        Assert.Contains("Device Name", await (await api.GetAsync($"api/lansara/v1/serverTasks/{report["id"]}/downloadReport")).Content.ReadAsStringAsync());
    }

    /// <summary>An upload: a zip whose root config.cfg holds the JSON, beside the package entry.</summary>
    private static MultipartFormDataContent Package(string field, object config, string entry)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("config.cfg").Open()))
                writer.Write(JsonConvert.SerializeObject(config));
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                writer.Write("package bytes");
        }
        var file = new ByteArrayContent(zip.ToArray());
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        return new MultipartFormDataContent { { file, field, "package.zip" } };
    }

    /// <summary>
    /// An offline installer for the row a licence makes is uploaded, listed and downloaded, and a
    /// deployment finds it; the deployment's SFX step runs a .bat (cmd, 7z), which this machine cannot
    /// start, so it ends Failed. One not downloaded is fetched once from the vendor. An update package
    /// is stored as a reset-database row.
    /// </summary>
    [Fact]
    public async Task InstallersDeploymentsAndUploads()
    {
        using var api = await KeyClientAsync(_server);
        var installer = new Models.Installer { AgentType = AgentType.Agent, Language = Language.English, Architecture = DeviceArchitecture.Amd64, ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows62AndHigher };
        var cloud = new Models.Installer { AgentType = AgentType.Agent, Language = Language.Turkish, Architecture = DeviceArchitecture.Amd64, ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows62AndHigher };
        var windows10 = new Models.Installer { AgentType = AgentType.Agent, Language = Language.English, Architecture = DeviceArchitecture.Amd64, ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows10 };
        using (var db = _server.Database.Context())
        {
            db.Installers.AddRange(installer, cloud, windows10);
            await db.SaveChangesAsync();
        }

        var config = new { installer.AgentType, installer.Language, installer.Architecture, installer.ValvarelOperatingSystem, Version = "2.0.1" };
        Assert.Equal("Installer installed successfully.", (string)(await ReadAsync(await api.PostAsync("api/lansara/v1/Installer", Package("installerFile", config, "agent.msi"))))["message"]);
        var listed = ((JArray)(await ReadAsync(await api.GetAsync("api/lansara/v1/installers?isDownloaded=true&skip=0&limit=100")))["results"]).Single(i => (Guid)i["id"] == installer.Id);
        Assert.Equal("2.0.1", (string)listed["version"]);
        var download = await api.PostAsync($"api/lansara/v1/installers/{installer.Id}/download", null);
        Assert.Equal("package bytes", await download.Content.ReadAsStringAsync());
        // An agent downloads an uploaded one through the agent service, which runs from the console's program folder.
        config = config with { ValvarelOperatingSystem = windows10.ValvarelOperatingSystem };
        await ReadAsync(await api.PostAsync("api/lansara/v1/Installer", Package("installerFile", config, "agent.msi")));
        Assert.Equal("package bytes", await _server.Agent.GetStringAsync("api/Deploys/Amd64/English/Windows/Agent/downloadMsi"));

        var groupId = ((string)await ReadAsync(await api.PostAsync("api/lansara/v1/groups/new/static", Json(new { name = "Api deployment", description = "deployment" })))).Split(':').Last().Trim();
        await ReadAsync(await api.PostAsync("api/lansara/v1/deployments/new", Json(new { language = (int)Language.English, apiOperatingSystem = 2, groupId })));
        JToken deployment = null;
        for (var i = 0; i < 60 && (int?)deployment?["status"] != (int)DeploymentStatus.Failed; i++, await Task.Delay(500))
            deployment = ((JArray)(await ReadAsync(await api.GetAsync("api/lansara/v1/deployments?skip=0&limit=100")))["results"]).Single(d => (string)d["groupId"] == groupId);
        Assert.Equal((int)DeploymentStatus.Failed, (int)deployment["status"]);
        Assert.Equal(_server.Url.Replace("7501", "7500"), (string)deployment["host"]);

        // One download from the vendor's host (downloads.example, which does not resolve here): one server task, Failed.
        Assert.Equal("Task started successfully.", (string)await ReadAsync(await api.PostAsync($"api/lansara/v1/installers/{cloud.Id}/deploy", null)));
        await Task.Delay(4000);
        using (var db = _server.Database.Context())
            Assert.Equal(new[] { ServerTaskStatus.Failed }, db.ServerTasks.Where(t => t.ServerTaskEntries.Any(e => e.Value == cloud.Id.ToString())).Select(t => t.Status).ToArray());

        var attachmentId = Guid.NewGuid();
        var update = new { Id = Guid.NewGuid(), AttachmentId = attachmentId, Attachment = new { Id = attachmentId, FileName = "update.7z", Version = 7 }, Version = 7, Language = "English" };
        Assert.Equal("Update installed successfully.", (string)(await ReadAsync(await api.PostAsync("api/lansara/v1/updates/upload", Package("updateFile", update, "update.7z"))))["message"]);
        using (var db = _server.Database.Context())
            Assert.Equal(7, db.ResetDatabases.Single(r => r.AttachmentId == attachmentId).Version);

        async Task<string> Refused(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["message"];
        }
        Assert.Equal("No installer found with the entered property", await Refused(await api.PostAsync("api/lansara/v1/deployments/new",
            Json(new { language = (int)Language.English, apiOperatingSystem = 1, is32Bit = true }))));
        Assert.Equal("Language should be defined.", await Refused(await api.PostAsync("api/lansara/v1/deployments/new",
            Json(new { language = 0, apiOperatingSystem = 1 }))));
        Assert.Equal("File is not valid", await Refused(await api.PostAsync("api/lansara/v1/updates/upload",
            new MultipartFormDataContent { { new StringContent("not a zip"), "updateFile", "update.txt" } })));
    }
}

/// <summary>The "api" rate limiter, on a server of its own so that its window is not shared.</summary>
[CollectionDefinition("publicapi-limit")]
public class PublicApiLimitCollection : ICollectionFixture<RateLimitedConsoleServer>
{
}

/// <summary>The console server with the public API limit of appsettings.json.</summary>
public class RateLimitedConsoleServer : ConsoleServer
{
    public RateLimitedConsoleServer() : base(null)
    {
    }
}

[Collection("publicapi-limit")]
public class PublicApiRateLimitTests
{
    private readonly ConsoleServer _server;

    public PublicApiRateLimitTests(RateLimitedConsoleServer server) => _server = server;

    [Fact]
    public async Task RequestsPastTheLimitAreAnswered429()
    {
        using var api = await PublicApiControllerTests.KeyClientAsync(_server);
        var codes = new System.Collections.Generic.List<HttpStatusCode>();
        for (var i = 0; i < 101; i++) // appsettings.json: ApiRequestLimit 100 a minute
            codes.Add((await api.GetAsync("api/lansara/v1/groups")).StatusCode);
        Assert.All(codes.Take(100), c => Assert.Equal(HttpStatusCode.OK, c));
        Assert.Equal(HttpStatusCode.TooManyRequests, codes.Last());

        // The console's own controllers that opt into the "default" window: RequestLimit 1000 a minute.
        using var console = await _server.SignInAsync();
        codes.Clear();
        for (var i = 0; i < 1001 && !codes.Contains(HttpStatusCode.TooManyRequests); i++)
            codes.Add((await console.GetAsync("api/Notifications/checkSyslogServerExist")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, codes.Last());
    }
}
