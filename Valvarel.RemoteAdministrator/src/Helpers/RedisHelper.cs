using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Common.Redis;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class RedisHelper
    {
        #region AgentSubtask

        private static int _version = 1;
        /// <summary>
        /// Returns null when no task list is cached for the agent; callers treat null as "no
        /// tasks".
        /// </summary>
        public static List<AgentSubtaskDto> GetAgentSubTasksWithAgentId(Guid agentId)
        {
            var redisService = new RedisCacheService();
            var result = redisService.Get<List<AgentSubtaskDto>>(agentId.ToString(), RedisDatabaseIndex.AgentSubTasksWithAgentId);
            return result;
        }
        /// <summary>
        /// Appends to the cached list unless isOverride is true, in which case the cached list is
        /// replaced by exactly the given tasks. Appending does not check Ids, so calling twice with
        /// the same task stores it twice.
        /// </summary>
        public static void SetAgentSubTaskWithAgentId(Guid agentId, List<AgentSubtaskDto> agentSubtasks, bool isOverride = false)
        {
            List<AgentSubtaskDto> fetchAgentSubtasks = null; ;
            if (!isOverride)
            {
                fetchAgentSubtasks = RedisHelper.GetAgentSubTasksWithAgentId(agentId);
            }
            if (fetchAgentSubtasks == null)
            {
                fetchAgentSubtasks = new List<AgentSubtaskDto>();
            }

            // The list written back is the fetched one plus the new items, so read and write are
            // not atomic; two concurrent calls for one agent can lose one caller's tasks.
            fetchAgentSubtasks.AddRange(agentSubtasks);
            RedisCacheService redisService = new RedisCacheService();
            redisService.Add(agentId.ToString(), fetchAgentSubtasks, RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }
        public static void RemoveAgentSubTasksWithAgentId(List<AgentSubTaskRedisDto> agentSubTaskRedisDtos)
        {
            RedisCacheService redisService = new RedisCacheService();
            // Grouping by agent means one read and one write per agent, whatever the number of
            // subtasks to remove.
            var grouped = agentSubTaskRedisDtos.GroupBy(x => x.AgentId).ToList();
            foreach (var agents in grouped)
            {
                var fetchAgentSubtasks = GetAgentSubTasksWithAgentId(agents.Key);
                if (fetchAgentSubtasks != null)
                {
                    var itemsList = agents.Select(x => x.Id).ToList();
                    var removeItems = fetchAgentSubtasks.Where(x => itemsList.Contains(x.Id)).ToList();
                    fetchAgentSubtasks.RemoveRange(removeItems);
                    // An emptied list deletes the key instead of storing [], so readers keep
                    // seeing null rather than an empty list.
                    if (fetchAgentSubtasks.Any())
                    {
                        redisService.Add(agents.Key.ToString(), fetchAgentSubtasks, RedisDatabaseIndex.AgentSubTasksWithAgentId);
                    }
                    else
                    {
                        redisService.Remove(agents.Key.ToString(), RedisDatabaseIndex.AgentSubTasksWithAgentId);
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
        /// <summary>
        /// Replaces cached tasks that share an Id with an incoming one and appends the rest. With
        /// no cache yet, the incoming list simply becomes the cache.
        /// </summary>
        public static void ChangeAgentSubTaskWithAgentId(Guid agentId, List<AgentSubtaskDto> agentSubtasks)
        {
            var fetchAgentSubtasks = GetAgentSubTasksWithAgentId(agentId);
            if (fetchAgentSubtasks == null || fetchAgentSubtasks.Count == 0)
            {
                fetchAgentSubtasks = new List<AgentSubtaskDto>();

            }
            else
            {
                // Only the first cached match per Id is removed, so a duplicate left by earlier
                // appends survives alongside the new copy.
                foreach (AgentSubtaskDto agentSubtask in agentSubtasks)
                {
                    var item = fetchAgentSubtasks.FirstOrDefault(x => x.Id == agentSubtask.Id);
                    if (item != null)
                    {
                        fetchAgentSubtasks.Remove(item);
                    }
                }
            }
            fetchAgentSubtasks.AddRange(agentSubtasks);
            RedisCacheService redisService = new RedisCacheService();
            redisService.Add(agentId.ToString(), fetchAgentSubtasks, RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }
        public static void ChangeAgentSubTaskWithAgentId(Guid agentId, AgentSubtask agentSubtask)
        {
            ChangeAgentSubTaskWithAgentId(agentId, new List<AgentSubtaskDto>() { new AgentSubtaskDto(agentSubtask) });
        }
        public static void ClearAgentSubTasks()
        {
            RedisCacheService redisService = new RedisCacheService();
            redisService.Clear(RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }
        public static void ClearAgentSubTasksWithAgentId(Guid agentId)
        {
            RedisCacheService redisService = new RedisCacheService();
            redisService.Remove(agentId.ToString(), RedisDatabaseIndex.AgentSubTasksWithAgentId);
        }

        #endregion


        #region Agent

        public static Agent GetInfoWithAgentId(Guid agentId)
        {
            var redisService = new RedisCacheService();
            var result = redisService.Get<Agent>(agentId.ToString(), RedisDatabaseIndex.AgentInfoWithAgentId);
            return result;
        }
        public static void ClearInfoWithAgentId(Guid agentId)
        {
            var redisService = new RedisCacheService();
            if (redisService.Any(agentId.ToString(), RedisDatabaseIndex.AgentInfoWithAgentId))
            {
                redisService.Remove(agentId.ToString(), RedisDatabaseIndex.AgentInfoWithAgentId);
            }
        }
        public static void SetInfoWithAgentId(Guid agentId, Agent agent)
        {
            RedisCacheService redisService = new RedisCacheService();
            redisService.Add(agentId.ToString(), agent, RedisDatabaseIndex.AgentInfoWithAgentId);
        }
        /// <summary>
        /// Only Nickname, or GroupId when isGroupChange is true, is copied onto the cached agent;
        /// nothing is written when the agent is not cached.
        /// </summary>
        public static void ChangeInfoWithAgentId(Guid agentId, Device device, bool isGroupChange = false)
        {
            var fetchAgent = GetInfoWithAgentId(agentId);
            if (fetchAgent != null)
            {
                if(isGroupChange){
                    fetchAgent.Device.GroupId = device.GroupId;
                }else{
                    fetchAgent.Device.Nickname = device.Nickname;
                }
                RedisCacheService redisService = new RedisCacheService();
                redisService.Add(agentId.ToString(), fetchAgent, RedisDatabaseIndex.AgentInfoWithAgentId);
            }
        }

        #endregion

        #region Update
        public static UpdateCheckResponseForClientDto GetUpdateWithUniqueId(string uniqueId)
        {
            var redisService = new RedisCacheService();
            var result = redisService.Get<UpdateCheckResponseForClientDto>(uniqueId, RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
            return result;
        }
        public static void SetUpdateWithUniqueId(string uniqueId, UpdateCheckResponseForClientDto update)
        {
            RedisCacheService redisService = new RedisCacheService();
            redisService.Add(uniqueId, update, RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
        }
        public static void ClearUpdateWithUniqueId(string uniqueId)
        {
            var redisService = new RedisCacheService();
            if (redisService.Any(uniqueId, RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId))
            {
                redisService.Remove(uniqueId.ToString(), RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
            }
        }
        public static void ClearUpdates()
        {
            RedisCacheService redisService = new RedisCacheService();
            redisService.Clear(RedisDatabaseIndex.AgentUpdateWithUpdateUniqueId);
        }
        #endregion

        /// <summary>
        /// Returns every threat whose Version is greater than the given one, so passing 0 returns
        /// all versioned threats. Example: stored versions 1, 2, 3 with version 2 returns only the
        /// 3s.
        /// </summary>
        public static List<ThreatsForRedisResponse> GetAllThreatsFromRedis(long version)
        {
            var result = new List<ThreatsForRedisResponse>();
            var redisService = new RedisCacheService();
            // Every key in the threats database is read here, including the "version" counter key,
            // which is also fetched as a ThreatsForRedisDto.
            var allKeys = redisService.GetAllKeys(RedisDatabaseIndex.ThreatsWithHash);
            foreach (var key in allKeys)
            {
                var value = redisService.Get<ThreatsForRedisDto>(key, RedisDatabaseIndex.ThreatsWithHash);
                if (value.Version > version)
                {
                    var item = new ThreatsForRedisResponse()
                    {
                        Hash = key,
                        Name = value.Name,
                        Version = value.Version,
                    };
                    if (item != null)
                    {
                        result.Add(item);
                    }
                }
            }
            return result;
        }
        public static int GetThreatsLastVersion()
        {
            var redisService = new RedisCacheService();
            // A missing "version" key reads as 0, which SetThreatsToRedis treats as "not yet
            // initialised".
            var result = redisService.Get<int>("version", RedisDatabaseIndex.ThreatsWithHash);
            return result;
        }
        public static void SetThreatsToRedis(string hash, ThreatsForRedisDto threat)
        {
            RedisCacheService redisService = new RedisCacheService();
            // The counter is seeded with 1 the first time any threat is stored, so version
            // numbering starts at 1.
            if (RedisHelper.GetThreatsLastVersion() == 0)
            {
                redisService.Add("version", _version, RedisDatabaseIndex.ThreatsWithHash);
            }

            // First write wins: an existing hash keeps its stored name and version.
            if (!redisService.Any(hash, RedisDatabaseIndex.ThreatsWithHash))
            {
                redisService.Add(hash, threat, RedisDatabaseIndex.ThreatsWithHash);
            }
        }
        /// <summary>
        /// Stores the given value plus one, not the stored value plus one. Example: passing 4 sets
        /// "version" to 5 whatever is stored.
        /// </summary>
        public static void ChangeThreatVersion(int version)
        {
            var versionWillBe = version + 1;
            RedisCacheService redisService = new RedisCacheService();
            redisService.Add("version", versionWillBe, RedisDatabaseIndex.ThreatsWithHash);
        }

        #region Account Email Verification 
        public static string GetVerificationCode(string email)
        {
            var redisService = new RedisCacheService();
            // Codes are keyed per email with a "VerificationCode:" prefix in the accounts
            // database, so other account keys must not start with this prefix.
            return redisService.Get<string>("VerificationCode:" + email, RedisDatabaseIndex.VerificationCodes);
        }

        public static void SetVerificationCode(string email, string verificationCode, TimeSpan expiration)
        {
            var redisService = new RedisCacheService();
            redisService.Add("VerificationCode:" + email, verificationCode, RedisDatabaseIndex.VerificationCodes, expiration);
        }

        public static void RemoveVerificationCode(string email)
        {
            var redisService = new RedisCacheService();
            redisService.Remove("VerificationCode:" + email, RedisDatabaseIndex.VerificationCodes);
        }

        // Giriş denemelerini artır
        public static void IncrementAttempt(string key, TimeSpan expiration)
        {
            // Every increment rewrites the key with a fresh expiration, so the window is measured
            // from the latest attempt, not the first. Read and write are separate, so concurrent
            // increments can count once.
            var redisService = new RedisCacheService();
            var attempts = redisService.Get<int>(key, RedisDatabaseIndex.VerificationCodes);
            redisService.Add(key, attempts + 1, RedisDatabaseIndex.VerificationCodes, expiration);
        }

        // Giriş denemesi sayısını al
        public static int GetAttemptCount(string key)
        {
            var redisService = new RedisCacheService();
            // A missing or expired key reads as 0 attempts.
            return redisService.Get<int>(key, RedisDatabaseIndex.VerificationCodes);
        }

        // Giriş denemelerini sıfırla
        public static void ResetAttemptCount(string key)
        {
            var redisService = new RedisCacheService();
            redisService.Remove(key, RedisDatabaseIndex.VerificationCodes);
        }

        #endregion
    }
}
