using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Valvarel.RemoteAdministrator.Common.Redis;

/// <summary>
/// The cache of both programs on the Redis server that Valvarel:RedisHostAndPort names. Values are
/// stored as JSON; each RedisDatabaseIndex member is the number of the Redis database it uses.
/// </summary>
public class RedisCacheService : ICacheService
{
    private static readonly object _lock = new object();
    private static ConnectionMultiplexer _connection;
    private static string _connectedHost;

    private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
    };

    /// <summary>
    /// One connection is shared by every instance and opened again when the configured host
    /// changes.
    /// </summary>
    public RedisCacheService()
    {
        var host = ValvarelWebHost.RedisHostAndPort();
        lock (_lock)
        {
            if (_connection == null || _connectedHost != host)
            {
                var options = ConfigurationOptions.Parse(host);
                options.AllowAdmin = true;
                _connection?.Dispose();
                _connection = ConnectionMultiplexer.Connect(options);
                _connectedHost = host;
            }
        }
    }

    private IDatabase Database(RedisDatabaseIndex databaseIndex) => _connection.GetDatabase((int)databaseIndex);

    private IEnumerable<IServer> Servers() => _connection.GetEndPoints().Select(x => _connection.GetServer(x)).Where(x => !x.IsReplica);

    /// <summary>
    /// A missing key gives the type's default (null, or 0 for numbers).
    /// </summary>
    public T Get<T>(string key, RedisDatabaseIndex databaseIndex)
    {
        var value = Database(databaseIndex).StringGet(key);
        if (value.IsNullOrEmpty)
        {
            return default;
        }
        return JsonConvert.DeserializeObject<T>(value.ToString(), _jsonSettings);
    }

    public void Add(string key, object data, RedisDatabaseIndex databaseIndex)
    {
        Add(key, data, databaseIndex, null);
    }

    /// <summary>
    /// With an expiration the key is dropped by Redis once it passes; without one it stays.
    /// </summary>
    public void Add(string key, object data, RedisDatabaseIndex databaseIndex, TimeSpan? expiration)
    {
        var json = JsonConvert.SerializeObject(data, _jsonSettings);
        if (expiration.HasValue)
        {
            Database(databaseIndex).StringSet(key, json, expiration.Value);
        }
        else
        {
            Database(databaseIndex).StringSet(key, json);
        }
    }

    public void Remove(string key, RedisDatabaseIndex databaseIndex)
    {
        Database(databaseIndex).KeyDelete(key);
    }

    public void Clear(RedisDatabaseIndex databaseIndex)
    {
        foreach (var server in Servers())
        {
            server.FlushDatabase((int)databaseIndex);
        }
    }

    public bool Any(string key, IDatabase database)
    {
        return database.KeyExists(key);
    }

    public bool Any(string key, RedisDatabaseIndex databaseIndex)
    {
        return Any(key, Database(databaseIndex));
    }

    public List<string> GetAllKeys(RedisDatabaseIndex databaseIndex)
    {
        return Servers().SelectMany(x => x.Keys((int)databaseIndex)).Select(x => x.ToString()).Distinct().ToList();
    }
}
