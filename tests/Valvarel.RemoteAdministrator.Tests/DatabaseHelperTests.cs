using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Graphs;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The database backup job on this machine's PostgreSQL (its SQL Server BACKUP cannot run there),
/// with a database of its own, and the group tree the group tasks target.
/// </summary>
[Collection("ValvarelWebHost")]
public class DatabaseHelperTests : IDisposable
{
    private readonly string _connection = $"Server=127.0.0.1;Port=5432;Database=dbhelper_test_{Guid.NewGuid():N};User Id=valvarel;Password=valvarel";

    public DatabaseHelperTests()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), new JObject
        {
            ["ConnectionStrings"] = new JObject { ["DefaultConnection"] = StringEncryptor.Encrypt(_connection, "ENCRYPTION_KEY_PLACEHOLDER") },
            ["Valvarel"] = new JObject { ["DatabaseType"] = 2 }
        }.ToString());
        ValvarelWebHost.Init();

        using var db = Context();
        db.Database.Migrate();
    }

    public void Dispose()
    {
        using var db = Context();
        db.Database.EnsureDeleted();
    }

    private ValvarelDbContext Context() => new(new DbContextOptionsBuilder<ValvarelDbContext>()
        .UseCustomContextOptionBuilder(_connection, DatabaseType.PostgreSql).Options, null);

    [Fact]
    public async Task BackupThatCannotRunMarksItsServerTaskFailed()
    {
        var serverTask = ServerTaskHelper.CreateServerTask("backup.bak", ServerTaskStatus.Waiting, ServerTaskType.DatabaseBackup, string.Empty);
        serverTask.ServerTaskEntries.Add(ServerTaskHelper.CreateServerTaskEntry("DatabaseBackupId", Guid.NewGuid().ToString(), ServerTaskEntryType.StringType, serverTask.Id));
        using (var db = Context())
        {
            db.ServerTasks.Add(serverTask);
            db.SaveChanges();
        }

        await DatabaseHelper.Backup(ValvarelWebHost.GetDatabaseName(), serverTask.Id, "en");

        using var check = Context();
        var stored = check.ServerTasks.Single(x => x.Id == serverTask.Id);
        Assert.Equal(ServerTaskStatus.Failed, stored.Status);
        Assert.False(string.IsNullOrEmpty(stored.ErrorMessage));
    }

    [Fact]
    public void GroupTreeHangsEachGroupUnderItsParent()
    {
        var top = new Group { Id = Guid.NewGuid(), Name = "top" };
        var child = new Group { Id = Guid.NewGuid(), Name = "child", ParentId = top.Id };
        var grandChild = new Group { Id = Guid.NewGuid(), Name = "grandchild", ParentId = child.Id };
        var other = new Group { Id = Guid.NewGuid(), Name = "other" };

        var root = new GroupGraphBuilder().Build(new[] { grandChild, other, child, top });

        Assert.Equal(new Guid?[] { top.Id, other.Id }.Order(), root.Children.Select(x => x.Id).Order());
        Assert.Equal(new Guid?[] { child.Id, grandChild.Id }, root.FindRecursive(child.Id).DescendantsAndSelf().Select(x => x.Id));
        Assert.Equal(5, root.DescendantsAndSelf().Count());
    }
}
