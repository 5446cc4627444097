using System;
using System.Linq;
using System.Threading.Tasks;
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
    private readonly TestDatabase _database = new("dbhelper_test");

    public DatabaseHelperTests() =>
        TestDatabase.InitWebHost(StringEncryptor.Encrypt(_database.Connection, "ENCRYPTION_KEY_PLACEHOLDER"));

    public void Dispose() => _database.Dispose();

    [Fact]
    public async Task BackupThatCannotRunMarksItsServerTaskFailed()
    {
        var serverTask = ServerTaskHelper.CreateServerTask("backup.bak", ServerTaskStatus.Waiting, ServerTaskType.DatabaseBackup, string.Empty);
        serverTask.ServerTaskEntries.Add(ServerTaskHelper.CreateServerTaskEntry("DatabaseBackupId", Guid.NewGuid().ToString(), ServerTaskEntryType.StringType, serverTask.Id));
        using (var db = _database.Context())
        {
            db.ServerTasks.Add(serverTask);
            db.SaveChanges();
        }

        await DatabaseHelper.Backup(ValvarelWebHost.GetDatabaseName(), serverTask.Id, "en");

        using var check = _database.Context();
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
