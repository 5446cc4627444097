using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The agent service started from the program folder that it shares with the console (the README's
/// start), whose shipped settings point at a fresh database and a free port; called as an agent calls
/// it, with CST-signed requests. Tasks are created the way the console creates them (TaskHelper).
/// </summary>
[Collection("ValvarelWebHost")]
public class AgentServiceTests : IClassFixture<AgentServiceTests.Service>
{
    public class Service : TestDatabase
    {
        public readonly string SecretKey;
        public string WebRoot => Path.Combine(folder, "wwwroot");
        public readonly AgentClient Client;
        private readonly Process process;
        private readonly string folder;
        private readonly StringBuilder output = new();

        public Service() : base("agent_test")
        {
            folder = ConsoleServerStartTests.ProgramFolder("agent-service-");
            var url = $"http://127.0.0.1:{FreePort()}";
            var settings = ConsoleServerStartTests.Edit(folder, "appsettings.json", s => s["ConnectionStrings"]["DefaultConnection"] = Connection);
            SecretKey = (string)settings["Valvarel"]["SecretKey"];
            ConsoleServerStartTests.Edit(folder, "appsettingsAgent.json", s => s["Valvarel"]["AgentUrls"] = new JArray(url));

            process = ConsoleServerStartTests.StartProgram(folder, output, "Valvarel.RemoteAdministrator.AgentService.dll");
            Client = new AgentClient(url, SecretKey);

            ConsoleServerStartTests.WaitUntilReachable(Client, process, output, "/api/Reachability/V1/check/agent-service").GetAwaiter().GetResult();

            // The console's side (TaskHelper) on the same database and Redis.
            InitWebHost(Connection, new JObject { ["RedisHostAndPort"] = "127.0.0.1:6379" });
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public override void Dispose()
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            Client.Dispose();
            Directory.Delete(folder, true);
            base.Dispose();
        }
    }

    private readonly Service service;

    public AgentServiceTests(Service service) => this.service = service;

    private Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null, DateTime? date = null, bool sign = true) =>
        service.Client.Send(method, path, body, date, sign);

    private async Task<JToken> Read(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{response.RequestMessage.Method} {response.RequestMessage.RequestUri}: {(int)response.StatusCode} {text}\n{service.Output}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    private Task<Guid> Register(string name) => service.Client.Register(name);

    [Fact]
    public async Task AgentRegistersUploadsItsStateAndCompletesATaskTheConsoleQueued()
    {
        var agentId = await Register("PC-TASK");
        var settings = await Read(await Send(HttpMethod.Patch, $"/api/Agents/{agentId}/state", new
        {
            state = (int)AgentState.Running,
            device = new { platform = new { type = (int)DevicePlatform.Windows, version = "10.0.19045" }, architecture = (int)DeviceArchitecture.Amd64, memory = new { memoryLoad = 10 } }
        }));
        Assert.NotNull(settings);
        // A later report whose device block has no memory data is taken as well; a Windows 11 build
        // is named so.
        Assert.NotNull(await Read(await Send(HttpMethod.Patch, $"/api/Agents/{agentId}/state", new
        {
            state = (int)AgentState.Running,
            device = new { platform = new { type = (int)DevicePlatform.Windows, productType = (int)DevicePlatformProductType.Workstation, version = "10.0.22631" }, architecture = (int)DeviceArchitecture.Amd64 }
        })));

        using (var db = service.Context())
        {
            var device = await db.Devices.Include(x => x.Agents).SingleAsync(x => x.Agents.Any(a => a.Id == agentId));
            Assert.Equal("SN-PC-TASK", device.Name);
            Assert.Equal(DevicePlatform.Windows, device.PlatformType);
            Assert.Equal("Windows 11", device.PlatformName);
            await TaskHelper.InsertTaskInternal(db, null, new TaskSubmissionDto { Type = AgentTaskType.QuickScan, Parameters = "{}" }, new[] { agentId });
        }

        var tasks = (JArray)(await Read(await Send(HttpMethod.Get, $"/api/Agents/{agentId}/tasks?limit=5")))["subtasks"];
        var taskId = (Guid)tasks.Single()["id"];
        Assert.Equal((int)AgentTaskType.QuickScan, (int)tasks.Single()["type"]);

        await Read(await Send(HttpMethod.Put, $"/api/Agents/{agentId}/tasks/{taskId}/started"));
        await Read(await Send(HttpMethod.Put, $"/api/Agents/{agentId}/tasks/{taskId}/completed"));

        using var check = service.Context();
        Assert.Equal(AgentTaskState.Completed, (await check.AgentSubtasks.SingleAsync(x => x.Id == taskId)).State);
        Assert.Empty((JArray)(await Read(await Send(HttpMethod.Get, $"/api/Agents/{agentId}/tasks")))["subtasks"]);

        // a completed task that enables or disables the system tray is stored as its state
        foreach (var (type, disabled) in new[] { (AgentTaskType.DisableSystemTray, true), (AgentTaskType.EnableSystemTray, false) })
        {
            await TaskHelper.InsertTaskInternal(check, null, new TaskSubmissionDto { Type = type, Parameters = "{}" }, new[] { agentId });
            var trayTaskId = (Guid)((JArray)(await Read(await Send(HttpMethod.Get, $"/api/Agents/{agentId}/tasks")))["subtasks"]).Single()["id"];
            await Read(await Send(HttpMethod.Put, $"/api/Agents/{agentId}/tasks/{trayTaskId}/completed"));
            Assert.Equal(disabled, (await check.Agents.AsNoTracking().SingleAsync(x => x.Id == agentId)).IsSystemTrayDisabled);
        }
    }

    [Fact]
    public async Task VersionTwoDeviceAndApplicationStatesAreStoredOnTheDevice()
    {
        var agentId = await Register("PC-V2");
        await Read(await Send(HttpMethod.Patch, $"/api/Agents/V2/{agentId}/device/state", new
        {
            platform = new { type = (int)DevicePlatform.Windows, version = "10.0.19045" },
            memory = new { memoryLoad = 20 },
            networkAdapters = new[] { new { name = "eth0", mac = "00:11:22:33:44:55", iPv4Address = "10.0.0.5", iPv4SubnetMask = "255.255.255.0" } },
            storageDisks = new[] { new { name = "C:", totalSize = 100 } }
        }));
        var settings = await Read(await Send(HttpMethod.Post, $"/api/Agents/V2/{agentId}/applications/state", new
        {
            installedApplications = new[] { new { productId = "{APP-1}", name = "Editor", publisher = "Fabrikam", version = "1.0" } }
        }));
        Assert.NotNull(settings["policyVersion"]);

        using var db = service.Context();
        var device = await db.Devices.Include(x => x.NetworkAdapters).Include(x => x.StorageDisks).Include(x => x.InstalledApplications)
            .SingleAsync(x => x.Agents.Any(a => a.Id == agentId));
        Assert.Equal("10.0.0.5", device.NetworkAdapters.Single().IPv4Address);
        Assert.Equal("C:", device.StorageDisks.Single().Name);
        Assert.Equal("Editor", device.InstalledApplications.Single().Name);

        // An agent of the autonomous modified type has its applications stored too.
        var autonomousId = await Register("PC-V2-AUTONOMOUS");
        await db.Agents.Where(x => x.Id == autonomousId).ExecuteUpdateAsync(x => x.SetProperty(a => a.Type, AgentType.AutonomousModified));
        await Read(await Send(HttpMethod.Post, $"/api/Agents/V2/{autonomousId}/applications/state", new
        {
            installedApplications = new[] { new { productId = "{APP-2}", name = "Viewer", publisher = "Fabrikam", version = "2.0" } }
        }));
        Assert.Equal("Viewer", (await db.Devices.Include(x => x.InstalledApplications).AsNoTracking().SingleAsync(x => x.Agents.Any(a => a.Id == autonomousId))).InstalledApplications.Single().Name);
    }

    [Fact]
    public async Task ScanAndActivityLogsAreStoredAndNewThreatsServedFromTheThreatCache()
    {
        var agentId = await Register("PC-LOGS");
        var hash = Convert.ToHexString(MD5.HashData(Guid.NewGuid().ToByteArray())).ToLowerInvariant();
        var version = (long)(await Read(await Send(HttpMethod.Get, $"/api/Agents/{agentId}/0/getThreatsFromRedis/0/1000000"))).Max(x => (long?)x["version"]).GetValueOrDefault();
        await Read(await Send(HttpMethod.Post, $"/api/Agents/{agentId}/logs/scan", new
        {
            id = Guid.NewGuid(), startTime = DateTime.UtcNow.AddMinutes(-1), endTime = DateTime.UtcNow, scanType = 1, totalItems = 10, isEntriesSaveToRedis = true,
            entries = new[] { new { threat = "Test-Threat-" + hash, location = @"C:\\test.exe", detectedAt = DateTime.UtcNow, fingerprint = hash, size = 68, id = Guid.NewGuid(), action = (int)ScanAction.Quarantine, signatureType = (int)SignatureType.FileHash } }
        }));
        await Read(await Send(HttpMethod.Post, $"/api/Agents/{agentId}/logs/internetActivity", "[{\"appName\":\"browser\",\"upload\":2048,\"download\":4096,\"creationTime\":\"2026-01-01T00:00:00Z\"}]"));

        using (var db = service.Context())
        {
            Assert.Equal("Test-Threat-" + hash, (await db.FileScanLogEntries.Include(x => x.Threat).SingleAsync(x => x.AgentId == agentId)).Threat.Name);
            var deviceId = (await db.Agents.SingleAsync(x => x.Id == agentId)).DeviceId;
            Assert.Equal(4, (await db.InternetActivityLogs.SingleAsync(x => x.DeviceId == deviceId)).Download);
        }
        var threats = await Read(await Send(HttpMethod.Get, $"/api/Agents/{agentId}/{version - 1}/getThreatsFromRedis/0/1000000"));
        Assert.Contains(threats, x => (string)x["hash"] == hash && (string)x["name"] == "Test-Threat-" + hash);
    }

    [Fact]
    public async Task AgentAsksForExternalMediaPermissionAndReadsTheConsolesAnswer()
    {
        var agentId = await Register("PC-USB");
        var permissionId = Guid.NewGuid();
        await Read(await Send(HttpMethod.Post, $"/api/Agents/{agentId}/permission/externalmedia", new
        {
            uniqueId = permissionId, activeUser = "alice", driveName = "USB DISK", vendor = "Contoso", model = "Stick", driveSerialNumber = "123", agentMessage = "need it", networkAdapters = new object[0]
        }));

        // The console answers by setting the request's status and message (its media-permission page).
        using (var db = service.Context())
        {
            var request = await db.ExternalMediaPermissions.SingleAsync(x => x.PermissionId == permissionId);
            Assert.Equal("alice", request.ActiveUser);
            request.Status = MediaStatusType.ReadWrite;
            request.AdminMessage = "granted";
            await db.SaveChangesAsync();
        }
        var answer = await Read(await Send(HttpMethod.Get, $"/api/Agents/{agentId}/{permissionId}/getMediaPermission"));
        Assert.Equal((int)MediaStatusType.ReadWrite, (int)answer["status"]);
        Assert.Equal("granted", (string)answer["adminMessage"]);
    }

    [Theory]
    [InlineData("0", ServerTaskStatus.Finished)]
    [InlineData("1603", ServerTaskStatus.Failed)]
    public async Task RemoteInstallerReportsItsResultOnTheServerTask(string error, ServerTaskStatus expected)
    {
        var serverTask = new ServerTask { Id = Guid.NewGuid(), Status = ServerTaskStatus.Started };
        using (var db = service.Context())
        {
            db.ServerTasks.Add(serverTask);
            await db.SaveChangesAsync();
        }
        await Read(await Send(HttpMethod.Post, $"/api/Tasks/{serverTask.Id}/{error}/setServerTaskErrorCode", sign: false));

        using var check = service.Context();
        Assert.Equal(expected, (await check.ServerTasks.SingleAsync(x => x.Id == serverTask.Id)).Status);
    }

    [Fact]
    public async Task ConfigAndInstallerScriptAreServedAndAnUpdateCheckListsNewerDatabaseUpdates()
    {
        var config = await (await Send(HttpMethod.Get, "/api/Deploys/createConfigPublic?groupId=&hostAndPort=127.0.0.1:7500", sign: false)).Content.ReadAsStringAsync();
        Assert.Contains("RemoteSecretKey=" + service.SecretKey, config);

        Directory.CreateDirectory(Path.Combine(service.WebRoot, "OfflineInstaller"));
        File.WriteAllText(Path.Combine(service.WebRoot, "OfflineInstaller", "LansaRa_Installer.sh"), "AGENT_TYPE=${AgentType}\r\nGROUP=${GroupId}\r\n");
        var groupId = Guid.NewGuid();
        var script = await Send(HttpMethod.Get, $"/api/Deploys/English/Linux/Agent/downloadInstallerScript?groupId={groupId}", sign: false);
        Assert.Equal($"AGENT_TYPE={(int)AgentType.Agent}\nGROUP={groupId}\n", Encoding.UTF8.GetString(await script.Content.ReadAsByteArrayAsync()).TrimStart('\uFEFF'));

        var agentId = await Register("PC-UPD");
        using (var db = service.Context())
        {
            db.Updates.Add(new Update { UpdateType = UpdateType.Database, Version = 42, Channel = UpdateChannel.Release, AgentType = AppTypeFlag.Full, OperatingSystem = ValvarelOperatingSystemFlag.Full, Architecture = ArchitectureFlag.Full });
            await db.SaveChangesAsync();
        }
        var check = await Read(await Send(HttpMethod.Post, $"/api/Updates/V2/{agentId}/check", new
        {
            operatingSystem = (int)ValvarelOperatingSystem.Windows10, updateChannel = (int)UpdateChannel.Release, architecture = (int)DeviceArchitecture.Amd64, appType = (int)AgentType.Agent, gmsVersion = 41
        }));
        Assert.Equal(42, (long)check["databaseVersion"]);
        Assert.Equal(42, (long)check["databaseVersions"].Single()["version"]);
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, -20)]
    [InlineData(true, 60)]
    public async Task UnsignedAndStaleRequestsAreRefused(bool sign, int minutes)
    {
        var response = await Send(HttpMethod.Get, $"/api/Agents/{Guid.NewGuid()}/tasks", sign: sign, date: DateTime.UtcNow.AddMinutes(minutes));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}

/// <summary>An agent's calls to the agent service.</summary>
public class AgentClient : HttpClient
{
    private readonly string secretKey;

    public AgentClient(string url, string secretKey)
    {
        BaseAddress = new Uri(url);
        this.secretKey = secretKey;
    }

    /// <summary>
    /// Sends a request signed as an agent signs it: HMAC-SHA256 under
    /// the hex secret key of method, Content-MD5, Content-Type, date, X-Valvarel-* headers, lower-cased
    /// path and query. A body that is not HttpContent is sent as JSON.
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null, DateTime? date = null, bool sign = true)
    {
        var request = new HttpRequestMessage(method, new Uri(BaseAddress, path));
        if (body != null)
            request.Content = body as HttpContent ?? new StringContent(body is string s ? s : JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        if (sign)
        {
            var dateText = (date ?? DateTime.UtcNow).ToString("R");
            request.Headers.TryAddWithoutValidation("X-Valvarel-Date", dateText);
            var canonical = new StringBuilder(method.Method).Append('\n')
                .Append('\n').Append(request.Content?.Headers.ContentType?.ToString() ?? "")
                .Append('\n').Append(dateText)
                .Append('\n').Append("x-valvarel-date:").Append(dateText)
                .Append('\n').Append(Uri.UnescapeDataString(request.RequestUri.AbsolutePath).ToLowerInvariant());
            foreach (var q in QueryHelpers.ParseQuery(request.RequestUri.Query).OrderBy(q => q.Key))
                canonical.Append('\n').Append(q.Key.ToLowerInvariant()).Append(':').Append(q.Value.ToString().ToLowerInvariant());
            var token = Base64UrlEncoder.Encode(HMACSHA256.HashData(Convert.FromHexString(secretKey), Encoding.UTF8.GetBytes(canonical.ToString())));
            request.Headers.TryAddWithoutValidation("Authorization", $"CST agent:{token}");
        }
        return await SendAsync(request);
    }

    /// <summary>Registers an agent (its serial number SN-name and computer name) and returns its id.</summary>
    public async Task<Guid> Register(string name)
    {
        var response = await Send(HttpMethod.Post, "/api/Agents", new
        {
            type = (int)AgentType.Agent,
            deviceIdentifiers = new[] { new { type = (int)DeviceIdentifierType.HardwareSerialNumber, value = "SN-" + name }, new { type = (int)DeviceIdentifierType.ComputerName, value = name } }
        });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode && text.Length > 0, $"{(int)response.StatusCode} {text}");
        return (Guid)JToken.Parse(text)["agentId"];
    }
}
