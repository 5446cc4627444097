using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Redis;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Helpers;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public static class RedisHelper
    {
        private static int _version = 1;

        #region agentSubtasks

        public static List<AgentSubtaskDto>? GetAgentSubTasksWithAgentId(Guid agentId)
        {
            var redis = new RedisCacheService();
            var res = redis.Get<List<AgentSubtaskDto>>(agentId.ToString(), RedisDatabaseIndex.AgentSubTasksWithAgentId);
            return res;
        }

        /// <summary>
        /// Appends to the cached list unless isOverride is set, in which case the incoming list
        /// replaces it. Duplicate Ids are not filtered, so appending the same subtask twice stores
        /// it twice.
        /// </summary>
        public static void SetAgentSubTaskWithAgentId(Guid agentId, List<AgentSubtaskDto> agentSubtasks, bool isOverride = false)
        {
            List<AgentSubtaskDto>? existList = null;
            if (!isOverride) existList = GetAgentSubTasksWithAgentId(agentId);
            existList ??= new List<AgentSubtaskDto>();

            existList.AddRange(agentSubtasks);
            var redis = new RedisCacheService();
            redis.Add(agentId.ToString(), existList, RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }
        /// <summary>
        /// Groups the removals by agent so each agent's list is read and written once. Agents with
        /// no cached list are skipped.
        /// </summary>
        public static void RemoveAgentSubTasksWithAgentId(List<AgentSubTaskRedisDto> agentSubTaskRedisDtos)
        {
            var redis = new RedisCacheService();
            var agentSubTaskAgentgroups = agentSubTaskRedisDtos.GroupBy(x => x.AgentId).ToList();

            foreach (var agentSubTaskAgent in agentSubTaskAgentgroups)
            {
                var agentSubTaskList = GetAgentSubTasksWithAgentId(agentSubTaskAgent.Key);
                if (agentSubTaskList != null)
                {
                    var itemsList = agentSubTaskAgent.Select(x => x.Id).ToList();
                    var itemsToRemove = agentSubTaskList.Where(x => itemsList.Contains(x.Id)).ToList();
                    agentSubTaskList.RemoveRange(itemsToRemove);
                    // An agent whose last subtask was removed has its key deleted rather than kept
                    // as an empty list, so a later read returns null instead of an empty list.
                    if (agentSubTaskList.Any())
                    {
                        redis.Add(agentSubTaskAgent.Key.ToString(), agentSubTaskList, RedisDatabaseIndex.AgentSubTasksWithAgentId);
                    }
                    else
                    {
                        redis.Remove(agentSubTaskAgent.Key.ToString(), RedisDatabaseIndex.AgentSubTasksWithAgentId);
                    }
                }
            }
        }
        public static void SetAgentSubTaskWithAgentId(Guid agentId, AgentSubtask agentSubtask, bool isOverride = false)
        {
            SetAgentSubTaskWithAgentId(agentId, new List<AgentSubtaskDto>() { new AgentSubtaskDto(agentSubtask) }, isOverride);
        }
        public static void SetAgentSubTaskWithAgentId(Guid agentId, AgentSubtaskDto agentSubtask, bool isOverride = false)
        {
            SetAgentSubTaskWithAgentId(agentId, new List<AgentSubtaskDto>() { agentSubtask }, isOverride);
        }

        public static void ChangeAgentSubTaskWithAgentId(Guid agentId, List<AgentSubtaskDto> agentSubtasks)
        {
            var existList = GetAgentSubTasksWithAgentId(agentId);
            if (existList == null || existList.Count == 0) existList = new List<AgentSubtaskDto>();
            else
            {
                foreach (var agentSubtask in agentSubtasks)
                {
                    var existAgentSubTask = existList.FirstOrDefault(x => x.Id == agentSubtask.Id);
                    if (existAgentSubTask != null) existList.Remove(existAgentSubTask);
                }
            }
            existList.AddRange(agentSubtasks);
            var redis = new RedisCacheService();
            // Replaces each incoming subtask by Id: matching entries were removed above, then all
            // incoming entries are appended, so ones with a new Id are added rather than dropped.
            // On an empty or missing list the whole batch becomes the new list.
            redis.Add(agentId.ToString(), existList, RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }
        public static void ChangeAgentSubTaskWithAgentId(Guid agentId, AgentSubtask agentSubtask)
        {
            ChangeAgentSubTaskWithAgentId(agentId, new List<AgentSubtaskDto>() { new AgentSubtaskDto(agentSubtask) });
        }

        public static void ClearAgentSubTasks()
        {
            var redis = new RedisCacheService();
            redis.Clear(RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }

        public static void ClearAgentSubTasksWithAgentId(Guid agentId)
        {
            var redis = new RedisCacheService();
            redis.Remove(agentId.ToString(), RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }
        #endregion

        #region agentinfos

        public static Agent? GetInfoWithAgentId(Guid agentId)
        {
            var redis = new RedisCacheService();
            var res = redis.Get<Agent>(agentId.ToString(), RedisDatabaseIndex.AgentInfoWithAgentId);
            return res;
        }

        public static void ClearInfoWithAgentId(Guid agentId)
        {
            var redis = new RedisCacheService();
            if (redis.Any(agentId.ToString(), RedisDatabaseIndex.AgentInfoWithAgentId)) redis.Remove(agentId.ToString(), RedisDatabaseIndex.AgentInfoWithAgentId);
        }

        public static void SetInfoWithAgentId(Guid agentId, Agent agent)
        {
            var redis = new RedisCacheService();
            redis.Add(agentId.ToString(), agent, RedisDatabaseIndex.AgentInfoWithAgentId);
        }

        /// <summary>
        /// Only updates an agent that is already cached; when no entry exists nothing is written,
        /// so this never creates one.
        /// </summary>
        public static void ChangeInfoWithAgentId(Guid agentId, Device device, bool isHaveLicense)
        {
            var existList = GetInfoWithAgentId(agentId);
            if (existList != null)
            {
                // These three lines assign the cached values to themselves, so the agent-level
                // last-seen time, host address and subnet stay as cached; only the device fields
                // and the licence flag take the new values.
                existList.LastSeenTime = existList.LastSeenTime;
                existList.HostAddress = existList.HostAddress;
                existList.Subnet = existList.Subnet;
                existList.Device.LastSeenTime = device.LastSeenTime;
                existList.Device.HostAddress = device.HostAddress;
                existList.Device.OldHostAddress = device.OldHostAddress;
                existList.Device.Architecture = device.Architecture;
                existList.Device.Name = device.Name;
                existList.IsHaveLicense = isHaveLicense;
                var redis = new RedisCacheService();
                redis.Add(agentId.ToString(), existList, RedisDatabaseIndex.AgentInfoWithAgentId);
            }
        }
        #endregion

        #region updates

        public static UpdateCheckResponseForClientDto? GetAgentUpdateWithUpdateUniqueId(string uniqueId)
        {
            var redis = new RedisCacheService();
            var res = redis.Get<UpdateCheckResponseForClientDto>(uniqueId, RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
            return res;
        }

        public static void SetUpdateWithUniqueId(string uniqueId, UpdateCheckResponseForClientDto update)
        {
            var redis = new RedisCacheService();
            redis.Add(uniqueId, update, RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
        }

        public static void ClearUpdateWithUniqueId(string uniqueId)
        {
            var redis = new RedisCacheService();
            if (redis.Any(uniqueId, RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId)) redis.Remove(uniqueId.ToString(), RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
        }

        public static void ClearUpdates()
        {
            var redis = new RedisCacheService();
            redis.Clear(RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
        }
        #endregion

        #region Threat

        /// <summary>
        /// Returns only signatures whose version is greater than the caller's version, so an agent
        /// passing the version it last saw receives just the newer entries.
        /// </summary>
        public static List<ThreatsForRedisResponse>? GetAllThreatsFromRedis(long version, int skip, int limit)
        {
            var result = new List<ThreatsForRedisResponse>();
            var redis = new RedisCacheService();
            var allKeys = redis.GetAllKeys(RedisDatabaseIndex.ThreatsWithHash);

            // The "version" key lives in the same database as the hashes and holds no threat
            // record, so it is passed over; every key is fetched one by one, which costs one round
            // trip per signature.
            foreach (var key in allKeys.Where(x => x != "version"))
            {
                var threat = redis.Get<ThreatsForRedisDto>(key, RedisDatabaseIndex.ThreatsWithHash);
                if (threat.Version > version)
                {
                    var threatDto = new ThreatsForRedisResponse()
                    {
                        Hash = key,
                        Name = threat.Name,
                        Version = threat.Version
                    };
                    if (threatDto != null)
                        result.Add(threatDto);
                }
            }

            // Paging is applied after filtering by version and in the order the keys were
            // enumerated, so skip and limit count only signatures newer than the caller's version.
            // For example, 250 newer entries with skip 200 and limit 100 return the last 50.
            result = result.Skip(skip).Take(limit).ToList();
            return result;
        }

        public static int GetThreatsLastVersion()
        {
            var redis = new RedisCacheService();
            var res = redis.Get<int>("version", RedisDatabaseIndex.ThreatsWithHash);
            return res;
        }

        public static void SetThreatsToRedis(string hash, ThreatsForRedisDto threat)
        {
            var redis = new RedisCacheService();
            // A stored version of 0 is read as "not yet set", so the first signature written seeds
            // the counter from _version; later calls leave an existing version untouched.
            if (GetThreatsLastVersion() == 0)
                redis.Add("version", _version.ToString(), RedisDatabaseIndex.ThreatsWithHash);
            // Writes only when the hash is new, so a signature already cached keeps its original
            // name and version.
            if (!redis.Any(hash, RedisDatabaseIndex.ThreatsWithHash))
                redis.Add(hash, threat, RedisDatabaseIndex.ThreatsWithHash);
        }

        public static void ChangeThreatVersion(int version)
        {
            // Stores the given value plus one rather than incrementing the stored key, so two
            // callers passing the same version both write the same result. For example, passing 7
            // stores 8.
            int newVersion = version + 1;
            var redis = new RedisCacheService();
            redis.Add("version", newVersion, RedisDatabaseIndex.ThreatsWithHash);
        }
        #endregion
    }
}
