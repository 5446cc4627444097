/*
 * Declares a Redis cache contract keyed by string and RedisDatabaseIndex: typed get, add, remove,
 * clearing a database, and bool key checks by index or IDatabase.
 */
using Valvarel.RemoteAdministrator.Models;
using StackExchange.Redis;

namespace Valvarel.RemoteAdministrator.Common.Redis;

public interface ICacheService
{
    T Get<T>(string key, RedisDatabaseIndex databaseIndex);

    void Add(string key, object data, RedisDatabaseIndex databaseIndex);

    void Remove(string key, RedisDatabaseIndex databaseIndex);
    void Clear(RedisDatabaseIndex databaseIndex);

    bool Any(string key, IDatabase database);
    bool Any(string key, RedisDatabaseIndex databaseIndex);
}
