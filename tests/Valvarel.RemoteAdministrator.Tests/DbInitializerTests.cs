using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The seeding at start (DbInitializer.Initialize) on a fresh PostgreSQL database made by the
/// Valvarel.RemoteAdministrator.PostgreSqlMigrations migrations, on 127.0.0.1.
/// </summary>
[Collection("ValvarelWebHost")]
public class DbInitializerTests
{
    private const string Audience = "http://127.0.0.1:7501";

    // DbInitializer is internal to the console server.
    private static Task Initialize(ValvarelDbContext db, string connection) =>
        (Task)typeof(DesignTimeDbContextFactoryValvarelDbContext).Assembly
            .GetType("Valvarel.RemoteAdministrator.Models.DbInitializer")
            .GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static)
            .Invoke(null, new object[] { db, connection, (IMapper)null });

    private static async Task OnFreshDatabase(bool seedDemoData, Func<ValvarelDbContext, string, Task> test)
    {
        using var database = new TestDatabase("seed_test");
        TestDatabase.InitWebHost(database.Connection, new JObject
        {
            ["UserAuthentication"] = new JObject { ["Audience"] = Audience },
            ["SeedDemoData"] = seedDemoData
        });
        using var db = database.Context();
        await test(db, database.Connection);
    }

    // The demo devices, agents and threats come only with Valvarel:SeedDemoData; the defaults always.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public Task FreshInstallGetsItsDefaultsOnceAndNoReportsWithoutAnAdministrator(bool seedDemoData) => OnFreshDatabase(seedDemoData, async (db, connection) =>
    {
        await Initialize(db, connection);

        Assert.Equal(new[] { "Maximum Endpoint Security", "Mobile Security", "Silent Endpoint Security" },
            db.Policies.Select(x => x.Name).OrderBy(x => x).ToArray());
        Assert.Equal(6, db.Groups.Count(x => x.Type != GroupType.Normal));
        var master = Assert.Single(db.RemoteAdmins);
        Assert.Equal((Audience, MasterSlaveStatus.Master), (master.Host, master.MasterSlaveStatus));
        var database = Assert.Single(db.ValvarelServers, x => x.Type == ValvarelServerType.DatabaseServer);
        Assert.Equal("valvarel", StringEncryptor.Decrypt(database.Password, "ENCRYPTION_KEY_PLACEHOLDER"));
        Assert.Equal(2, db.ValvarelServers.Count(x => x.Type == ValvarelServerType.UpdateServer));
        Assert.Equal(seedDemoData, db.Devices.Any());
        // the demo devices stay in the groups they were added to
        Assert.Equal(seedDemoData, db.Devices.Any(x => db.Groups.Any(g => g.Id == x.GroupId && g.Name == "Enfected Devices With Path")));
        Assert.Equal(seedDemoData, db.Threats.Any());
        Assert.Equal(3, db.GroupingAttributes.Count());
        Assert.NotEmpty(db.MimeTypes);
        Assert.NotEmpty(db.MediaTypes);
        Assert.Empty(db.ReportCriterias);
        // a stored number reads back as the number
        Assert.Equal(5, db.GetSettingValue<int>("MaxFailedLoginAttempts"));

        var counts = new[] { db.Policies.Count(), db.Groups.Count(), db.ValvarelServers.Count(), db.MimeTypes.Count(), db.Devices.Count(), db.ScheduledTasks.Count() };
        db.ChangeTracker.Clear();
        await Initialize(db, connection);
        Assert.Equal(counts, new[] { db.Policies.Count(), db.Groups.Count(), db.ValvarelServers.Count(), db.MimeTypes.Count(), db.Devices.Count(), db.ScheduledTasks.Count() });
        Assert.Single(db.RemoteAdmins);
        // The second run repairs the defaults: each policy gets its version.
        Assert.All(db.Policies.ToList(), x => Assert.NotNull(x.Version));
    });

    [Fact]
    public Task ReportsGoToTheFirstAdministratorAndAScheduledTask() => OnFreshDatabase(true, async (db, connection) =>
    {
        var admin = new User { Id = Guid.NewGuid(), Name = "admin", Role = UserRole.Administrator };
        db.Users.Add(admin);
        db.SaveChanges();

        await Initialize(db, connection);

        db.ChangeTracker.Clear();
        Assert.Equal("en-US", db.Users.Single().Culture);
        var reports = db.ScheduledTaskReports.Include(x => x.MainReportCriterias).ToList();
        Assert.Equal(5, reports.Count);
        Assert.All(reports, x => Assert.Equal((admin.Id, "admin"), (x.MainReportCriterias.UserId, x.MainReportCriterias.UserName)));
        Assert.All(reports, x => Assert.True(db.ScheduledTasks.Any(t => t.Id == x.ScheduledTaskId)));
    });
}
