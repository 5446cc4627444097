using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The SQL Server migrations (Valvarel.RemoteAdministrator/src/Migrations), scripted without a
/// server: no SQL Server runs here.
/// </summary>
public class SqlServerMigrationTests
{
    [Fact]
    public void TheChainsScriptCreatesEveryTableTheModelMaps()
    {
        using var db = new ValvarelDbContext(new DbContextOptionsBuilder<ValvarelDbContext>()
            .UseCustomContextOptionBuilder("Server=127.0.0.1;Database=valvarel;User Id=sa;Password=x", DatabaseType.SqlServer)
            .Options, null);
        var script = db.GetService<IMigrator>().GenerateScript();

        // Made, and not dropped again by a later migration.
        var missing = db.GetService<IDesignTimeModel>().Model.GetRelationalModel().Tables.Select(t => t.Name)
            .Where(t => script.LastIndexOf($"CREATE TABLE [{t}]") <= script.LastIndexOf($"DROP TABLE [{t}]"));
        Assert.Empty(missing);
    }
}
