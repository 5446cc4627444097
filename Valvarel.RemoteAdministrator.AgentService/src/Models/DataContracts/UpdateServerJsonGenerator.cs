/*
 * Resolves a comma-separated list of server ids to update server hosts, using one database lookup
 * per id. The result is either a comma-joined host list or camelCase JSON of a
 * PolicyUpdateServerDto. The string-only overload opens its own short-lived context and hands it
 * to the context overload. Ids that are empty, unparsable, unknown or not of UpdateServer type are
 * skipped without error.
 */
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public static class UpdateServerJsonGenerator
{
    public static string JsonGenerator(string settingsUpdateServers, bool isOnlyPath = false)
    {
        var result = string.Empty;
        // With no connection string configured, returns an empty string and never touches the
        // database.
        if (string.IsNullOrEmpty(ValvarelWebHost.ConnectionString()))
        {
            return result;
        }

        var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
        builder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
        // The context is disposed as soon as the lookup finishes, so the caller gets only the
        // string.
        using (var dbContext = new ValvarelDbContext(builder.Options, null))
        {
            result = JsonGenerator(dbContext, settingsUpdateServers, isOnlyPath);
        }

        return result;
    }

    public static string JsonGenerator(ValvarelDbContext dbContext, string settingsUpdateServers, bool isOnlyPath = false)
    {
        var policyUpdateServerDto = new PolicyUpdateServerDto();

        // The input must not be null, because Split would throw. Empty pieces from ",," or a
        // trailing comma are skipped below.
        var updateServersGuid = settingsUpdateServers.Split(",");
        foreach (var guid in updateServersGuid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                continue;
            }
            var isParse = Guid.TryParse(guid, out var updateServerIdGuid);
            if (isParse)
            {
                // Repeated ids are looked up again, so the same host is added twice. Hosts keep
                // the order of the ids.
                var updateServer = dbContext.ValvarelServers.FirstOrDefault(x => x.Id == updateServerIdGuid && x.Type == ValvarelServerType.UpdateServer);
                if (updateServer != null)
                {
                    policyUpdateServerDto.UpdateServers.Add(new UpdateServerAddress { Address = updateServer.Host });
                }
            }
        }

        // For example, two matching servers with hosts a and b give "a,b", and no match gives an
        // empty string.
        if (isOnlyPath)
        {
            var paths = string.Empty;
            foreach (var item in policyUpdateServerDto.UpdateServers)
            {
                if (paths != string.Empty)
                {
                    paths += ",";
                }
                paths += item.Address;
            }
            return paths;
        }

        // Property names are camel-cased, so UpdateServers is written as "updateServers".
        var json = JsonConvert.SerializeObject(policyUpdateServerDto, new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        return json;
    }
}
