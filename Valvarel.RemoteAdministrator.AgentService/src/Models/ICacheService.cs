using Valvarel.RemoteAdministrator.Models;

using StackExchange.Redis;

namespace Valvarel.RemoteAdministrator.AgentService.Models
{
    /// <summary>
    /// Interface ICacheService
    /// </summary>
    public interface ICacheService
    {
        /// <summary>
        /// Gets the specified key.
        /// </summary>
        /// <typeparam name="T">Defines</typeparam>
        /// <param name="key">The key.</param>
        /// <param name="databaseIndex">Index of the database.</param>
        /// <returns></returns>
        T Get<T>(string key, RedisDatabaseIndex databaseIndex);
        /// <summary>
        /// Adds the specified value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="data">The data.</param>
        /// <param name="databaseIndex">Index of the database.</param>
        void Add(string key, object data, RedisDatabaseIndex databaseIndex);
        /// <summary>
        /// Removes the specified value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="databaseIndex">Index of the database.</param>
        void Remove(string key, RedisDatabaseIndex databaseIndex);
        /// <summary>
        /// Clears this instance.
        /// </summary>
        /// <param name="databaseIndex">Index of the database.</param>
        void Clear(RedisDatabaseIndex databaseIndex);
        /// <summary>
        /// Gets a value indicating whether any with the specified key is added in cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        bool Any(string key, IDatabase database);
        /// <summary>
        /// Gets a value indicating whether any with the specified key is added in cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="databaseIndex">Index of the database.</param>
        /// <returns></returns>
        bool Any(string key, RedisDatabaseIndex databaseIndex);
    }
}
