using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The PostgreSQL migrations (Valvarel.RemoteAdministrator.PostgreSqlMigrations) on a fresh
/// database of their own, on 127.0.0.1.
/// </summary>
public class MigrationTests
{
    [Fact]
    public void AllMigrationsMakeTheModelsSchemaAndEveryDownRuns()
    {
        using var database = new TestDatabase("schema_test", migrate: false);
        using var db = database.Context();
        db.Database.Migrate();
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Empty(db.Database.GetPendingMigrations());

        // Every table and column the model maps, with its store type and nullability.
        var model = db.GetService<IDesignTimeModel>().Model.GetRelationalModel().Tables
            .SelectMany(t => t.Columns.Select(c => $"{t.Name}.{c.Name} {c.StoreType}{(c.IsNullable ? " null" : "")}"))
            .Order(StringComparer.Ordinal);
        Assert.Equal(model, Columns(db));

        db.GetService<IMigrator>().Migrate("0");
        Assert.Empty(Columns(db));
    }

    [Fact]
    public void ExternalMediaLogsStoredBeforeTheirDeviceIdDoNotStopTheMigration()
    {
        using var database = new TestDatabase("media_log_test", migrate: false);
        using var db = database.Context();
        db.GetService<IMigrator>().Migrate("20231219071351_UpdateExternalMediaLogTable");
        db.Database.ExecuteSqlRaw("INSERT INTO \"ExternalMediaLogs\" (\"Id\", \"VendorID\", \"CreateDate\", \"DevicePlugCreateTime\", \"FileOperationDate\", \"FileOperationType\", \"ComputerName\") " +
            "VALUES ({0}, {1}, now(), now(), now(), 1, 'PC-1')", Guid.NewGuid(), Guid.NewGuid());

        db.Database.Migrate();
        Assert.Empty(db.Database.GetPendingMigrations());
    }

    private static string[] Columns(ValvarelDbContext db) => db.Database.SqlQueryRaw<string>(
            "SELECT table_name || '.' || column_name || ' ' || data_type || CASE WHEN is_nullable = 'YES' THEN ' null' ELSE '' END AS \"Value\" " +
            "FROM information_schema.columns WHERE table_schema = 'public' AND table_name <> '__EFMigrationsHistory'")
        .AsEnumerable().Order(StringComparer.Ordinal).ToArray();
}
