using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The user group-permission check and the task submission that the console's jobs rest on, on a
/// fresh PostgreSQL database migrated with Valvarel.RemoteAdministrator.PostgreSqlMigrations.
/// </summary>
[Collection("ValvarelWebHost")]
public class UserAndTaskHelperTests : IClassFixture<UserAndTaskHelperTests.Database>
{
    public class Database() : TestDatabase("users_test");

    private readonly Database database;

    public UserAndTaskHelperTests(Database database) => this.database = database;

    private static Group NewGroup(string name) => new()
    {
        Id = Guid.NewGuid(), Name = name, Description = "", DistinguishedName = "", Parameters = "", Subnet = "", Type = GroupType.Normal
    };

    [Fact]
    public async Task UserIsRefusedOnAGroupWithoutPermissionAndAcceptedOnItsOwn()
    {
        var permitted = NewGroup("permitted");
        var other = NewGroup("other");
        var userId = Guid.NewGuid();
        using (var db = database.Context())
        {
            db.Groups.AddRange(permitted, other);
            db.Users.Add(new User
            {
                Id = userId, Name = $"operator-{userId:N}", Role = UserRole.User, Culture = "en",
                PermittedGroups = { new PermittedGroup(userId, userId, permitted.Id) }
            });
            await db.SaveChangesAsync();
        }

        using var context = database.Context();
        var user = await context.Users.Include(x => x.PermittedGroups).ThenInclude(x => x.Group).FirstAsync(x => x.Id == userId);

        Assert.True((await UserHelper.IsUserHasPermissionOnGroup(context, user, permitted.Id)).IsAdmin);
        Assert.False((await UserHelper.IsUserHasPermissionOnGroup(context, user, other.Id)).IsAdmin);

        // The job's check throws 403 for the group the user holds no permission on and records it.
        await UserHelper.CheckUserPermittedGroupAsync(context, user, new AuditLog { AuditLogDomain = AuditLogDomain.Group }, new List<Guid> { permitted.Id });
        var refused = await Assert.ThrowsAsync<HttpResponseException>(() =>
            UserHelper.CheckUserPermittedGroupAsync(context, user, new AuditLog { AuditLogDomain = AuditLogDomain.Group }, new List<Guid> { other.Id }));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Response.StatusCode);
        Assert.Equal(AuditLogSeverity.Critical, (await context.AuditLogs.SingleAsync(x => x.UserId == userId)).AuditLogSeverity);
    }

    [Fact]
    public async Task TaskSubmissionQueuesOneSubtaskForEachTargetedAgent()
    {
        // The helper asks the web host whether Redis is in use: settings without Redis.
        TestDatabase.InitWebHost(database.Connection);

        var group = NewGroup("targets");
        var agents = Enumerable.Range(0, 3).Select(i => new Agent
        {
            Id = Guid.NewGuid(), Type = AgentType.Undefined,
            Device = new Device { Id = Guid.NewGuid(), Name = $"pc-{i}", GroupId = group.Id, PlatformType = DevicePlatform.Windows }
        }).ToList();
        using (var db = database.Context())
        {
            db.Groups.Add(group);
            db.Agents.AddRange(agents);
            await db.SaveChangesAsync();
        }

        var targets = new[] { agents[0].Id, agents[2].Id };
        using (var db = database.Context())
        {
            await TaskHelper.InsertTaskInternal(db, null, new TaskSubmissionDto { Type = AgentTaskType.QuickScan, Parameters = "{\"Filepaths\":[]}" }, targets);
        }

        using var check = database.Context();
        var task = await check.AgentTasks.SingleAsync(x => x.Type == AgentTaskType.QuickScan);
        var subtasks = await check.AgentSubtasks.Where(x => x.TaskId == task.Id).ToListAsync();
        Assert.Equal(targets.OrderBy(x => x), subtasks.Select(x => x.AgentId.Value).OrderBy(x => x));
        Assert.All(subtasks, x => Assert.Equal(AgentTaskState.Queued, x.State));
        Assert.All(subtasks, x => Assert.Equal("{\"filepaths\":[]}", x.Arguments));
    }
}
