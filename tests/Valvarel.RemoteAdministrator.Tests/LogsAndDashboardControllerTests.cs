using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Audit log, threats, the threat/scan/firewall/IoC logs, quarantine and the dashboard, called on
/// the started console server as the console calls them. The log rows are the ones an agent's
/// uploads leave, written with the program's entities.
/// </summary>
[Collection("console")]
public class LogsAndDashboardControllerTests
{
    private static readonly SemaphoreSlim SeedLock = new(1, 1);
    private static Rows _rows;
    private readonly ConsoleServer _server;

    public LogsAndDashboardControllerTests(ConsoleServer server) => _server = server;

    private record Rows(Guid DeviceId, Guid FileThreatId, Guid UrlThreatId);

    private async Task<Rows> SeedAsync()
    {
        await SeedLock.WaitAsync();
        try
        {
            if (_rows != null) return _rows;
            using var db = _server.Database.Context();
            var now = DateTime.UtcNow;
            var device = new Device { Id = Guid.NewGuid(), Name = "logs-device", UniqueId = Guid.NewGuid().ToString(), LastSeenTime = now, CreationTime = now, ModificationTime = now };
            var agent = new Agent { Id = Guid.NewGuid(), DeviceId = device.Id, Type = AgentType.EndpointSecurity, State = AgentState.Running, LastSeenTime = now, CreationTime = now, ModificationTime = now };
            var fileThreat = new Threat { Id = Guid.NewGuid(), Name = "Eicar-Test-File", ThreatType = ThreatType.File, CreationTime = now, ModificationTime = now };
            var urlThreat = new Threat { Id = Guid.NewGuid(), Name = "http://phishing.example/", ThreatType = ThreatType.Url, CreationTime = now, ModificationTime = now };
            db.AddRange(device, agent, fileThreat, urlThreat);
            db.Add(new ScanLog { Id = Guid.NewGuid(), AgentId = agent.Id, StartDate = now.AddMinutes(-5), EndDate = now, ScannedObjectsCount = 1200, InfectedObjectsCount = 1, TaskName = "full-scan-task" });
            db.Add(new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = agent.Id, ThreatId = fileThreat.Id, DetectedAt = now, Location = "/tmp/eicar.com", Fingerprint = "44d88612fea8a8f36de82e1278abb02f", Size = 68, Action = ScanAction.Quarantine, CreationTime = now, ModificationTime = now });
            db.Add(new UrlScanLogEntry { Id = Guid.NewGuid(), AgentId = agent.Id, ThreatId = urlThreat.Id, DetectedAt = now, Action = ScanAction.Block, CreationTime = now, ModificationTime = now });
            db.Add(new FirewallLog { Id = Guid.NewGuid(), AgentId = agent.Id, CreationTime = now, PFRuleName = "block-telnet", LocalPort = "23", RemotePort = "50000", LocalAddress = "10.0.0.2", RemoteAddress = "10.0.0.9", ApplicationPath = "/usr/sbin/telnetd" });
            db.Add(new IoCLog { Id = Guid.NewGuid(), AgentId = agent.Id, CreationTime = now, Fingerprint = "e3b0c44298fc1c149afbf4c8996fb924", Size = 0, FilePath = "/tmp/ioc.bin", Location = "/tmp", Action = ScanAction.Quarantine });
            await db.SaveChangesAsync();
            return _rows = new Rows(device.Id, fileThreat.Id, urlThreat.Id);
        }
        finally
        {
            SeedLock.Release();
        }
    }

    private static async Task<JToken> GetAsync(HttpClient client, string path) =>
        await ConsoleServer.ReadAsync(await client.GetAsync(path));

    [Fact]
    public async Task AuditLogListsTheSignInsAndFiltersByDomain()
    {
        using var client = await _server.SignInAsync();

        var logins = await ConsoleServer.RowsAsync(client, "api/AuditLogs/Undefined/Login/Undefined/Undefined");
        Assert.NotEmpty(logins);
        Assert.All(logins, x => Assert.Equal((int)AuditLogDomain.Login, (int)x["auditLogDomain"]));

        Assert.Empty(await ConsoleServer.RowsAsync(client, "api/AuditLogs/Undefined/Csn/Undefined/Undefined"));
    }

    [Fact]
    public async Task ThreatDetailAndUnknownThreat()
    {
        var rows = await SeedAsync();
        using var client = await _server.SignInAsync();

        var detail = await GetAsync(client, $"api/Threats/{rows.FileThreatId}");
        Assert.Contains("Eicar-Test-File", detail.ToString());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Threats/{Guid.NewGuid()}")).StatusCode);

        // The export needs the threats page, as the list does.
        using var other = await _server.SignInAsUserAsync("no-threats", UserRole.User, PageId.Devices);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("api/Threats/exportExcel")).StatusCode);
    }

    [Fact]
    public async Task LogsOfADeviceAndOfAThreat()
    {
        var rows = await SeedAsync();
        using var client = await _server.SignInAsync();

        var deviceLogs = await ConsoleServer.RowsAsync(client, $"api/ThreatLogs?deviceId={rows.DeviceId}&order=-detectedAt&threatType=File");
        Assert.Equal(2, deviceLogs.Count);

        var scanLogs = await GetAsync(client, $"api/ScanLogs?deviceId={rows.DeviceId}");
        Assert.Contains("1200", scanLogs.ToString());

        var firewallLogs = await ConsoleServer.RowsAsync(client, "api/FirewallLogs");
        Assert.Contains(firewallLogs, x => (string)x["pfRuleName"] == "block-telnet" || x.ToString().Contains("block-telnet"));

        var iocLogs = await ConsoleServer.RowsAsync(client, "api/IoCLogs");
        Assert.Contains(iocLogs, x => x.ToString().Contains("/tmp/ioc.bin"));
    }

    [Fact]
    public async Task QuarantineListsQuarantinedFilesAndExportsThem()
    {
        await SeedAsync();
        using var client = await _server.SignInAsync();

        Assert.Contains(await ConsoleServer.RowsAsync(client, "api/Quarantine"), x => x.ToString().Contains("/tmp/eicar.com"));
        Assert.Contains(await ConsoleServer.RowsAsync(client, "api/Quarantine/last30Days"), x => x.ToString().Contains("/tmp/eicar.com"));

        var export = await client.GetAsync("api/Quarantine/exportExcel");
        Assert.True(export.IsSuccessStatusCode, await export.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task DashboardWidgets()
    {
        await SeedAsync();
        using var client = await _server.SignInAsync();

        var cpu = await GetAsync(client, "api/Dashboard/counters/cpu");
        Assert.Equal(30, ((JArray)cpu["dataProperties"][0]["data"]).Count);
        var memory = await GetAsync(client, "api/Dashboard/counters/memory");
        Assert.InRange((int)memory["dataProperties"][0]["data"].Last(), 1, 100);

        var stats = await GetAsync(client, "api/Dashboard/agentStats");
        Assert.True(((JArray)stats["dataProperties"]).Sum(x => (int)x) >= 1, stats.ToString());
        await GetAsync(client, "api/Dashboard/protectionStatus");
        await GetAsync(client, "api/Dashboard/licensesDetails");
        await GetAsync(client, "api/Dashboard/lasttenthreats");
        Assert.False(string.IsNullOrEmpty((await GetAsync(client, "api/Dashboard/getAppVersion")).ToString()));

        // the last month's chart slides its stored series on to today, and stores it so
        var today = DateTime.UtcNow.Date;
        var series = new ThreatLogByDay
        {
            CreationDateTime = Enumerable.Range(0, 30).Select(x => today.AddDays(x - 32)).ToList(),
            AffectedDeviceCount = Enumerable.Repeat(1, 30).ToList(), ReportCount = Enumerable.Repeat(1, 30).ToList()
        };
        using (var db = _server.Database.Context())
        {
            db.Settings.RemoveRange(db.Settings.Where(x => x.Key == "DashboardLastThirtyDays"));
            db.Settings.Add(new Setting { Id = Guid.NewGuid(), Key = "DashboardLastThirtyDays", Value = JsonConvert.SerializeObject(series) });
            db.SaveChanges();
        }
        var labels = (await GetAsync(client, "api/Dashboard/threatsinlastmonth"))["labels"]["values"].Select(x => (DateTime)x);
        Assert.Equal(new[] { today.AddDays(-1), today }, labels.Skip(28));
        using (var db = _server.Database.Context())
            Assert.Equal(today, JsonConvert.DeserializeObject<ThreatLogByDay>(db.Settings.Single(x => x.Key == "DashboardLastThirtyDays").Value).CreationDateTime.Last());
    }
}
