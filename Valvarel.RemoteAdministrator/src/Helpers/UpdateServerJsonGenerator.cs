/*
 * Turns a comma-separated list of server ids into either a camelCase JSON PolicyUpdateServerDto or
 * a comma-joined list of host addresses. Init must store a connection string before the
 * context-less overload is used, or that overload returns an empty string. That overload opens its
 * own short-lived ValvarelDbContext and hands it to the overload that takes a context.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json.Serialization;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class UpdateServerJsonGenerator
    {
        private static string _connectionString;
        public static void Init(string connectionString)
        {
            _connectionString = connectionString;
        }
        
        public static string JsonGenerator(string settingsUpdateServers, bool isOnlyPath = false)
        {
            string ret = string.Empty;
            if (string.IsNullOrEmpty(_connectionString))
            {
                return ret;
            }
            

            var options = new DbContextOptionsBuilder<ValvarelDbContext>()
                .UseCustomContextOptionBuilder(_connectionString)
                .Options;

            using (var _dbContext = new ValvarelDbContext(options, null))
            {
                ret = JsonGenerator(_dbContext, settingsUpdateServers, isOnlyPath);
            }
            return ret;
        }

        public static string JsonGenerator(ValvarelDbContext dbContext, string settingsUpdateServers, bool isOnlyPath = false)
        {
            var policyUpdateServerDto = new PolicyUpdateServerDto();
            // Empty entries and entries that are not GUIDs are skipped without error. A null
            // string throws here. Each valid id costs one database query, and the id must belong
            // to a server of type UpdateServer. A repeated id adds the same host twice.
            var updateServerIds = settingsUpdateServers.Split(",");
            foreach (var updateServerId in updateServerIds)
            {
                if (!string.IsNullOrEmpty(updateServerId))
                {
                    var success = Guid.TryParse(updateServerId, out Guid updateServerIdGuid);
                    if (success)
                    {
                        var us = dbContext.ValvarelServers.FirstOrDefault(x => x.Id == updateServerIdGuid && x.Type == ValvarelServerType.UpdateServer);
                        if (us != null)
                        {
                            policyUpdateServerDto.UpdateServers.Add(new UpdateServerAddress()
                            {
                                Address = us.Host
                            });
                        }
                    }
                }
            }

            // With isOnlyPath, only the hosts are returned, joined by commas with no spaces. For
            // example, hosts "a" and "b" give "a,b", and no match gives an empty string.
            if (isOnlyPath)
            {
                var path = string.Empty;
                foreach (var us in policyUpdateServerDto.UpdateServers)
                {
                    if (path != string.Empty)
                    {
                        path += ",";
                    }
                    path += us.Address;
                }
                return path;
            }

            var jsonObj = JsonConvert.SerializeObject(policyUpdateServerDto, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

            return jsonObj;
        }
    }
}
