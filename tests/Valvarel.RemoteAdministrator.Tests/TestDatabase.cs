using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;

// Several classes set ValvarelWebHost's process-wide settings (InitWebHost); run one class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// A uniquely named PostgreSQL database on 127.0.0.1 (role valvarel), migrated with
/// Valvarel.RemoteAdministrator.PostgreSqlMigrations unless told not to, and dropped on Dispose;
/// plus the settings file and free port several tests start from.
/// </summary>
public class TestDatabase : IDisposable
{
    public string Connection { get; }

    public TestDatabase(string prefix, bool migrate = true)
    {
        Connection = $"Server=127.0.0.1;Port=5432;Database={prefix}_{Guid.NewGuid():N};User Id=valvarel;Password=valvarel";
        try
        {
            if (migrate)
            {
                using var db = Context();
                db.Database.Migrate();
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public ValvarelDbContext Context() => new(new DbContextOptionsBuilder<ValvarelDbContext>()
        .UseCustomContextOptionBuilder(Connection, DatabaseType.PostgreSql).Options, null);

    public virtual void Dispose()
    {
        using var db = Context();
        db.Database.EnsureDeleted();
    }

    /// <summary>
    /// Writes appsettings.json beside the test assembly (PostgreSQL, the given connection string and
    /// further Valvarel settings) and starts ValvarelWebHost on it; returns the file's path.
    /// </summary>
    public static string InitWebHost(string connection, JObject valvarel = null)
    {
        valvarel ??= new JObject();
        valvarel.AddFirst(new JProperty("DatabaseType", 2));
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        File.WriteAllText(path, new JObject
        {
            ["ConnectionStrings"] = new JObject { ["DefaultConnection"] = connection },
            ["Valvarel"] = valvarel
        }.ToString());
        ValvarelWebHost.Init();
        return path;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
