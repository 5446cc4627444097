/*
 * Finds, for a device group, its LDAP server and, if asked, the host of an update server by
 * walking up the group's parent chain. The single method calls itself on each ancestor and fills
 * one shared dto along the way. The LDAP server comes from the first group whose server id matches
 * a server row. The update-server host comes from the dto's group-to-server cache or from the
 * group's "UpdateServers" policy properties. The dto is changed in place and also returned, and
 * the walk stops once both values are set or no parent is left.
 */
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Text.RegularExpressions;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System;
using Group = Valvarel.RemoteAdministrator.Models.Group;

namespace Valvarel.RemoteAdministrator.Helpers;

public partial class DevicesHelper
{
    /// <summary>
    /// Example: group C has neither value, its parent B has an "UpdateServers" policy, and B's
    /// parent A has a server id; C recurses to B, B sets the host and recurses to A, and A sets the
    /// LDAP server and returns at the first check.
    /// </summary>
    public static async Task<RemoteInstallationLdapDto> CheckIfParentConnectedToServer(ValvarelDbContext _context, Group group, RemoteInstallationLdapDto remoteInstallationLdapDto)
    {
        if (remoteInstallationLdapDto.LdapServer == null)
        {
            remoteInstallationLdapDto.LdapServer = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == group.ValvarelServerId);
        }

        // The work is done when an LDAP server is known and either no update server is needed or a
        // host is already set.
        if (remoteInstallationLdapDto.LdapServer != default && (!remoteInstallationLdapDto.CheckUpdateServer || !string.IsNullOrEmpty(remoteInstallationLdapDto.DistPointAddress)))
        {
            return remoteInstallationLdapDto;
        }

        if (remoteInstallationLdapDto.CheckUpdateServer && string.IsNullOrEmpty(remoteInstallationLdapDto.DistPointAddress))
        {
            // This cache maps groups to an update server; it holds entries added further down in
            // this walk and any entries the caller supplied.
            var groupUpdateServer = remoteInstallationLdapDto.RemoteInstallationGroupDtos.FirstOrDefault(x => x.Groups.Contains(group.Id));
            if (groupUpdateServer != default)
            {
                remoteInstallationLdapDto.DistPointAddress = groupUpdateServer.UpdateServer.Host;
                if (remoteInstallationLdapDto.LdapServer != default)
                {
                    return remoteInstallationLdapDto;
                }

                group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == group.ParentId);
                if (group != default)
                {
                    remoteInstallationLdapDto = await CheckIfParentConnectedToServer(_context, group, remoteInstallationLdapDto);
                    return remoteInstallationLdapDto;
                }
                return remoteInstallationLdapDto;
            }

            // The query is read-only, and each matching property value holds a comma-separated
            // list of server ids.
            var groupPolicies = _context.GroupPolicies.Where(x => x.GroupId == group.Id).Include(x => x.Policy).ThenInclude(x => x.PolicyProperties).AsNoTracking();
            var properties = await groupPolicies.SelectMany(x => x.Policy.PolicyProperties).Where(policiyProperty => policiyProperty.Name == "UpdateServers").Distinct().ToListAsync();
            if (!properties.Any())
            {
                group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == group.ParentId);
                if (group != default)
                {
                    remoteInstallationLdapDto = await CheckIfParentConnectedToServer(_context, group, remoteInstallationLdapDto);
                    return remoteInstallationLdapDto;
                }
                return remoteInstallationLdapDto;
            }

            // Each resolved server overwrites DistPointAddress and adds a cache entry. The loop
            // exits early only when the LDAP server is already known; otherwise the last
            // resolvable id wins and the walk goes on upward to find the LDAP server.
            foreach (var policyProperty in properties)
            {
                foreach (var updateServerIdString in policyProperty.Value.Split(",", StringSplitOptions.None))
                {
                    var updateServerId = ObjectParser.ParseGuid(updateServerIdString);

                    // Ids that fail to parse, are empty, or are in the excluded list are skipped.
                    if (updateServerId != default && updateServerId.Value != Guid.Empty && !remoteInstallationLdapDto.ExcludedUpdateServerIds.Contains(updateServerId.Value))
                    {
                        var updateServer = await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == updateServerId.Value);

                        if (updateServer != default)
                        {
                            remoteInstallationLdapDto.DistPointAddress = updateServer.Host;
                            remoteInstallationLdapDto.RemoteInstallationGroupDtos.Add(new RemoteInstallationGroupDto()
                            {
                                Groups = new List<Guid> { group.Id },
                                UpdateServer = updateServer
                            });
                            if (remoteInstallationLdapDto.LdapServer != default)
                            {
                                return remoteInstallationLdapDto;
                            }
                        }
                    }
                }
            }
        }

        // Control reaches this point when the LDAP server is still missing, whether or not an
        // update-server host was found at this level. The recursion ends at a group that has no
        // parent.
        group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == group.ParentId);
        if (group != default)
        {
            remoteInstallationLdapDto = await CheckIfParentConnectedToServer(_context, group, remoteInstallationLdapDto);
            return remoteInstallationLdapDto;
        }
        return remoteInstallationLdapDto;
    }
}
