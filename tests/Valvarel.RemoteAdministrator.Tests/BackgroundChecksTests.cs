using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The rules of the checks that the console server's hourly pass runs (licence notifications, the
/// pending mobile tasks), through the helpers themselves on a fresh PostgreSQL database.
/// </summary>
[Collection("ValvarelWebHost")]
public class BackgroundChecksTests : IDisposable
{
    private readonly TestDatabase _database = new("background_test");
    private readonly ValvarelDbContext _db;

    public BackgroundChecksTests()
    {
        _db = _database.Context();
        TestDatabase.InitWebHost(_database.Connection);
    }

    public void Dispose()
    {
        _db.Dispose();
        _database.Dispose();
    }

    [Fact]
    public async Task ActiveLicenceExpiryRuleRaisesItsNotificationForTheLicenceNearItsEnd()
    {
        var admin = new User { Id = Guid.NewGuid(), Name = "admin", Role = UserRole.Administrator };
        var rule = new NotificationSetting { Id = Guid.NewGuid(), Type = NotificationType.LicenseKeyExpiredWarning, IsActive = true };
        _db.AddRange(admin, rule, new UserNotification { Id = Guid.NewGuid(), NotificationSettingId = rule.Id, UserId = admin.Id });
        _db.Licenses.AddRange(
            new License { Id = Guid.NewGuid(), LicenseKey = "NEAR-END", OfflineLicense = true, ExpireTime = DateTime.UtcNow.AddDays(10) },
            new License { Id = Guid.NewGuid(), LicenseKey = "FAR-END", OfflineLicense = true, ExpireTime = DateTime.UtcNow.AddDays(200) });
        await _db.SaveChangesAsync();

        NotificationHelper.Init(_database.Connection, null);
        // The hourly pass awaits each check to its end.
        await NotificationHelper.CheckNotification();

        using var db = _database.Context();
        var notification = await db.Notifications.SingleAsync();
        Assert.Equal(("NEAR-END", false), (notification.LicenseKey, notification.IsRead));
    }

    [Fact]
    public async Task ScheduledMobileTaskNotPickedUpWithinAMinuteIsCancelled()
    {
        var device = new Device { Id = Guid.NewGuid(), Name = "phone", PlatformType = DevicePlatform.Android };
        var agent = new Agent { Id = Guid.NewGuid(), DeviceId = device.Id, Type = AgentType.AndroidAntivirus };
        var task = new AgentTask { Id = Guid.NewGuid(), Type = AgentTaskType.QuickScan };
        AgentSubtask Subtask() => new() { Id = Guid.NewGuid(), AgentId = agent.Id, TaskId = task.Id, Type = task.Type, State = AgentTaskState.Queued, IsScheduledTask = true };
        var old = Subtask();
        var recent = Subtask();
        _db.AddRange(device, agent, task, old, recent);
        await _db.SaveChangesAsync();
        // SaveChanges stamps the creation time: set it back past the minute in the database.
        await _db.AgentSubtasks.Where(x => x.Id == old.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.CreationTime, DateTime.UtcNow.AddMinutes(-2)));

        await MobilePushChecker.CheckThereIsQueuedTaskToSend();

        using var db = _database.Context();
        var states = await db.AgentSubtasks.ToDictionaryAsync(x => x.Id, x => x.State);
        Assert.Equal(AgentTaskState.Cancelled, states[old.Id]);
        Assert.Equal(AgentTaskState.Queued, states[recent.Id]);
    }

    // The super agent check's distribution points: devices at an on-premise update server's host,
    // stored with or without a scheme.
    [Fact]
    public async Task DistributionPointsAreTheDevicesAtAnUpdateServersHost()
    {
        var device = new Device { Id = Guid.NewGuid(), Name = "dist-point", OldHostAddress = "10.9.8.7" };
        _db.Devices.Add(device);
        _db.ValvarelServers.AddRange(new ValvarelServer { Id = Guid.NewGuid(), Name = "plain", Type = ValvarelServerType.UpdateServer, Host = "10.9.8.7:8080" },
            new ValvarelServer { Id = Guid.NewGuid(), Name = "http", Type = ValvarelServerType.UpdateServer, Host = "http://10.9.8.6:8080" });
        await _db.SaveChangesAsync();

        TestDatabase.InitWebHost(_database.Connection, new Newtonsoft.Json.Linq.JObject { ["Urls"] = new Newtonsoft.Json.Linq.JArray("http://127.0.0.1:7501") });
        SuperAgentHelper.Init(_database.Connection);
        Assert.Equal(device.Id, (await SuperAgentHelper.GetListOfDistribitionPoint()).Single().Id);
    }
}
