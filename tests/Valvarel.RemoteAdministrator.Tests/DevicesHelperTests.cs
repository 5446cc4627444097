using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The device rules that the device list and the expiry of unconnected devices rest on, on a fresh
/// PostgreSQL database migrated with Valvarel.RemoteAdministrator.PostgreSqlMigrations.
/// </summary>
[Collection("ValvarelWebHost")]
public class DevicesHelperTests : IDisposable
{
    private readonly TestDatabase _database = new("devices_test");
    private readonly ValvarelDbContext _db;

    public DevicesHelperTests() => _db = _database.Context();

    public void Dispose()
    {
        _db.Dispose();
        _database.Dispose();
    }

    private Group AddGroup(string name, Guid? parentId = null)
    {
        var group = new Group { Id = Guid.NewGuid(), Name = name, ParentId = parentId, Description = "", DistinguishedName = "", Parameters = "", Subnet = "" };
        _db.Groups.Add(group);
        return group;
    }

    private Device AddDevice(string name, Guid? groupId, DateTime lastSeen)
    {
        var device = new Device { Id = Guid.NewGuid(), Name = name, GroupId = groupId, LastSeenTime = lastSeen };
        _db.Devices.Add(device);
        return device;
    }

    [Fact]
    public async Task GroupFilterKeepsDevicesOfTheGroupAndItsSubgroupsOnly()
    {
        var parent = AddGroup("parent");
        var child = AddGroup("child", parent.Id);
        var other = AddGroup("other");
        var now = DateTime.UtcNow;
        var inParent = AddDevice("p", parent.Id, now);
        var inChild = AddDevice("c", child.Id, now);
        AddDevice("o", other.Id, now);
        AddDevice("none", null, now);
        await _db.SaveChangesAsync();

        var query = await DevicesHelper.CheckGroupDevice(_db, _db.Devices, parent.Id);
        Assert.Equal(new[] { inParent.Id, inChild.Id }.OrderBy(x => x), query.Select(x => x.Id).AsEnumerable().OrderBy(x => x));

        // No group: the query comes back unfiltered; a group that does not exist gives null.
        Assert.Equal(4, (await DevicesHelper.CheckGroupDevice(_db, _db.Devices, null)).Count());
        Assert.Null(await DevicesHelper.CheckGroupDevice(_db, _db.Devices, Guid.NewGuid()));
    }

    [Fact]
    public async Task DevicesNotSeenForMoreThanTheSettingsDaysAreRemoved()
    {
        TestDatabase.InitWebHost(_database.Connection);

        var group = AddGroup("office");
        var old = AddDevice("old", group.Id, DateTime.UtcNow.AddDays(-40));
        var recent = AddDevice("recent", group.Id, DateTime.UtcNow.AddDays(-1));
        var oldAgent = new Agent { Id = Guid.NewGuid(), DeviceId = old.Id };
        _db.Agents.Add(oldAgent);
        _db.Settings.Add(new Setting { Key = "MaxDayForNotConnectedDevicesToDelete", Value = "30" });
        // The old agent's task goes with it; a task whose subtasks are not saved yet is another agent's and stays.
        var oldTask = new AgentTask { Id = Guid.NewGuid(), Type = AgentTaskType.QuickScan };
        var newTask = new AgentTask { Id = Guid.NewGuid(), Type = AgentTaskType.QuickScan };
        _db.AddRange(oldTask, newTask, new AgentSubtask { Id = Guid.NewGuid(), AgentId = oldAgent.Id, TaskId = oldTask.Id, Type = oldTask.Type });
        await _db.SaveChangesAsync();

        await new DevicesHelper().DevicesExpirationDate();

        // The removal runs on the background queue: wait for it.
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(30))
        {
            using var check = _database.Context();
            if (!await check.Devices.AnyAsync(x => x.Id == old.Id))
                break;
            Thread.Sleep(200);
        }

        using var db = _database.Context();
        Assert.False(await db.Devices.AnyAsync(x => x.Id == old.Id));
        Assert.False(await db.Agents.AnyAsync(x => x.DeviceId == old.Id));
        Assert.True(await db.Devices.AnyAsync(x => x.Id == recent.Id));
        Assert.False(await db.AgentTasks.AnyAsync(x => x.Id == oldTask.Id));
        Assert.True(await db.AgentTasks.AnyAsync(x => x.Id == newTask.Id));
    }
}
