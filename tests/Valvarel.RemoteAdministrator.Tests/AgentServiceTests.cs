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
/// The agent service started as `dotnet run` starts it, from a copy of its build output whose
/// shipped settings point at a fresh database and a free port; called as an agent calls it, with
/// CST-signed requests. Tasks are created the way the console creates them (TaskHelper).
/// </summary>
[Collection("ValvarelWebHost")]
public class AgentServiceTests : IClassFixture<AgentServiceTests.Service>
{
    public class Service : TestDatabase
    {
        public readonly string SecretKey;
        public readonly HttpClient Client;
        private readonly Process process;
        private readonly string folder;
        private readonly StringBuilder output = new();

        public Service() : base("agent_test")
        {
            folder = Directory.CreateTempSubdirectory("agent-service-").FullName;
            var build = BuildOutput();
            foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(build, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var url = $"http://127.0.0.1:{FreePort()}";
            var settings = Edit("appsettings.json", s => s["ConnectionStrings"]["DefaultConnection"] = Connection);
            SecretKey = (string)settings["Valvarel"]["SecretKey"];
            Edit("appsettingsAgent.json", s => s["Valvarel"]["AgentUrls"] = new JArray(url));

            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, "Valvarel.RemoteAdministrator.AgentService.dll")}\"")
            {
                WorkingDirectory = Path.GetTempPath(), RedirectStandardOutput = true, RedirectStandardError = true
            });
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Client = new HttpClient { BaseAddress = new Uri(url) };

            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (!Reachable().Result)
            {
                if (DateTime.UtcNow > deadline || process.HasExited)
                    throw new InvalidOperationException("The agent service did not answer:\n" + Output);
                Task.Delay(500).Wait();
            }

            // The console's side (TaskHelper) on the same database and Redis.
            InitWebHost(Connection, new JObject { ["RedisHostAndPort"] = "127.0.0.1:6379" });
        }

        public string Output { get { lock (output) return output.ToString(); } }

        private async Task<bool> Reachable()
        {
            try { return (await Client.GetAsync("/api/Reachability/V1/check/agent-service")).StatusCode == HttpStatusCode.OK; }
            catch (HttpRequestException) { return false; }
        }

        private JObject Edit(string file, Action<JObject> change)
        {
            var path = Path.Combine(folder, file);
            var json = JObject.Parse(File.ReadAllText(path));
            change(json);
            File.WriteAllText(path, json.ToString());
            return json;
        }

        private static string BuildOutput()
        {
            var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = testOutput;
            while (!File.Exists(Path.Combine(root.FullName, "Valvarel.RemoteAdministrator.slnx")))
                root = root.Parent;
            return Path.Combine(root.FullName, "006_ValvarelRemoteAdministratorAgent", "bin", testOutput.Parent.Name, testOutput.Name);
        }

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

    /// <summary>
    /// Sends a request signed as an agent signs it (shared/notes/agent-service.md): HMAC-SHA256 under
    /// the hex secret key of method, Content-MD5, Content-Type, date, X-Valvarel-* headers, lower-cased
    /// path and query.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object body = null, DateTime? date = null, bool sign = true)
    {
        var request = new HttpRequestMessage(method, new Uri(service.Client.BaseAddress, path));
        if (body != null)
            request.Content = new StringContent(body is string s ? s : JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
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
            var token = Base64UrlEncoder.Encode(HMACSHA256.HashData(Convert.FromHexString(service.SecretKey), Encoding.UTF8.GetBytes(canonical.ToString())));
            request.Headers.TryAddWithoutValidation("Authorization", $"CST agent:{token}");
        }
        return await service.Client.SendAsync(request);
    }

    private async Task<JToken> Read(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{response.RequestMessage.Method} {response.RequestMessage.RequestUri}: {(int)response.StatusCode} {text}\n{service.Output}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    private async Task<Guid> Register(string name)
    {
        var registered = await Read(await Send(HttpMethod.Post, "/api/Agents", new
        {
            type = (int)AgentType.Agent,
            deviceIdentifiers = new[] { new { type = (int)DeviceIdentifierType.HardwareSerialNumber, value = "SN-" + name }, new { type = (int)DeviceIdentifierType.ComputerName, value = name } }
        }));
        return (Guid)registered["agentId"];
    }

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

        using (var db = service.Context())
        {
            var device = await db.Devices.Include(x => x.Agents).SingleAsync(x => x.Agents.Any(a => a.Id == agentId));
            Assert.Equal("SN-PC-TASK", device.Name);
            Assert.Equal(DevicePlatform.Windows, device.PlatformType);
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
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, -20)]
    public async Task UnsignedAndStaleRequestsAreRefused(bool sign, int minutes)
    {
        var response = await Send(HttpMethod.Get, $"/api/Agents/{Guid.NewGuid()}/tasks", sign: sign, date: DateTime.UtcNow.AddMinutes(minutes));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
