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
/// The PostgreSQL migrations (001) on a fresh database of their own, on 127.0.0.1.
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

    private static string[] Columns(ValvarelDbContext db) => db.Database.SqlQueryRaw<string>(
            "SELECT table_name || '.' || column_name || ' ' || data_type || CASE WHEN is_nullable = 'YES' THEN ' null' ELSE '' END AS \"Value\" " +
            "FROM information_schema.columns WHERE table_schema = 'public' AND table_name <> '__EFMigrationsHistory'")
        .AsEnumerable().Order(StringComparer.Ordinal).ToArray();
}
