/*
 * Serves the policy-assignment checks of the policies API, all through the shared database context
 * `_context`. One part lists the users the caller may target, narrowed by the caller's role.
 * Another records whether any policy names an update server whose host differs from
 * `ValvarelWebHost.GetUpdateUrl()`. A third labels devices by comparing their last contact with a
 * policy's modification time. For a posted set of groups, devices and users,
 * `CheckGroupOrDeviceHasPolicy` keeps only those already assigned to another policy and passes
 * them to `GetConflictedSettings`, which reports the overlapping settings.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json.Linq;
using System.Globalization;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class PoliciesController : Controller
{
    /// <summary>
    /// Builds the user list by starting from every LDAP-backed or local user and narrowing it by
    /// the caller's role. Partner and User roles get filtered sets, while any other role keeps the
    /// whole set. The rows are then shaped into DTOs and handed to `DataTableQuery`.
    /// </summary>
    [HttpGet("getUsersForPolicy")]
    public async Task<IActionResult> getUsersForPolicy()
    {
       
        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        var ldapAndLocalUsersList = new List<UserForPolicyDto>(); 
        // The caller's permitted group ids, read once and reused by both the Partner and User
        // branches.
        var permittedGroups = _context.PermittedGroups
            .Where(x => x.UserId == currentUser.Id)
            .Select(x => x.GroupId)
            .ToList();
        // `AsEnumerable` makes the role filters below run in memory over the rows this query
        // returns.
        var policyUsers= _context.Users.Where(x=>x.LdapServerId != null || x.IsLocalUser == true).AsEnumerable();
        
        if (currentUser.Role == UserRole.Partner)
        {
            var permittedLocalUsers = _context.LocalUserDevices
                .Include(x=>x.Device)
                .Where(x => permittedGroups.Contains((Guid)x.Device.GroupId))
                .Select(x => (Guid)x.UserId)
                .Distinct()
                .ToList();
            var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == currentUser.Id)
                .Select(x=>x.PermittedUserId)
                .ToList();
            // LDAP servers count as visible when they were created by any user the partner is
            // permitted to see.
            var permittedLdapServers = _context.ValvarelServers
                .Where(x=>x.Type == ValvarelServerType.LDAPServer && 
                          permittedUsers.Contains(x.CreatedByUserId))
                .Select(x=>x.Id)
                .AsEnumerable();

            // A local user passes only through device membership in a permitted group, and an LDAP
            // user only through a visible server.
            policyUsers = policyUsers.Where(x =>
                (x.IsLocalUser && permittedLocalUsers.Contains(x.Id)) ||
                (x.LdapServerId.HasValue && permittedLdapServers.Contains(x.LdapServerId.Value)));
        }
        else if (currentUser.Role == UserRole.User)
        {
            // With permitted groups, only local users on devices in those groups remain. Without
            // any, the else branch keeps every user lacking an LDAP server, which under the base
            // filter means every local user.
            if (permittedGroups.Any())
            {
                var permittedLocalUsers = _context.LocalUserDevices
                    .Include(x => x.Device)
                    .Where(x => permittedGroups.Contains((Guid)x.Device.GroupId))
                    .Select(x => (Guid)x.UserId)
                    .Distinct()
                    .ToList();

                policyUsers = policyUsers.Where(x =>
                        (x.IsLocalUser && permittedLocalUsers.Contains(x.Id) && x.LdapServerId == null));
            }
            else
                policyUsers = policyUsers
                    .Where(x => x.LdapServerId == null);
        }

        // Each user costs one server lookup. Local users have a null `LdapServerId`, so no server
        // matches and `LdapServer` stays null.
        foreach (var policyUser in policyUsers)
        {
            var ldapServerName = await _context.ValvarelServers
                .FirstOrDefaultAsync(x => x.Id == policyUser.LdapServerId);
            
            ldapAndLocalUsersList.Add(new UserForPolicyDto()
            {
                Id = policyUser.Id,
                UserName = policyUser.Name,
                LdapServer = ldapServerName?.Name,
                DistinguishedName = policyUser.DistinguishedName,
                IsLocalUser = policyUser.IsLocalUser
            });
        }
        
        // The identity projection passes the built DTOs through unchanged.
        var retVal = await DataTableQuery.ExecuteAsync((Controller)this, ldapAndLocalUsersList, x => x);
        return Ok(retVal);
    }
    
    /// <summary>
    /// Sets the "DoesHaveLocalUpdate" setting from the "UpdateServers" policy properties, whose
    /// values are comma-separated server ids.
    /// </summary>
    public async Task CheckLocalUpdateServer()
    {
        var updateServerItems = _context.PolicyProperties.Where(x => x.Name.Equals("UpdateServers"));
        var ip = IPHelper.GetLocalIpAddress();
        var isLocalServerExist = false;
        foreach (var updateServerItem in updateServerItems)
        {
            if (!String.IsNullOrEmpty(updateServerItem.Value))
            {
                // Each id is trimmed and skipped unless it parses as a Guid. For example, "a-guid,
                // junk" yields one lookup.
                var updateServerIds = updateServerItem.Value.Split(",");

                foreach (var updateServerId in updateServerIds)
                {

                    if (Guid.TryParse(updateServerId.Trim(), out var valvarelServerId))
                    {
                        // The match needs an update-server row with that id whose host is not the
                        // URL returned by `GetUpdateUrl()`.
                        if (await _context.ValvarelServers
                                .FirstOrDefaultAsync(x => x.Id == valvarelServerId &&
                                                          x.Type == ValvarelServerType.UpdateServer &&
                                                          x.Host != ValvarelWebHost.GetUpdateUrl())
                            is {} localWebServer)
                        {
                            // The flag is only ever set to true, so one match anywhere is enough.
                            // Scanning still continues to the end.
                            isLocalServerExist = true;
                        }
                    }
                }
            }
        }
        
        // `bool.ToString()` stores the value as "True" or "False".
        var dto = new SettingEntryDto()
        {
            Key = "DoesHaveLocalUpdate",
            Value = isLocalServerExist.ToString()
        };
        var settingHelper = new SettingsHelper();
        await settingHelper.InternalPost(_context, dto);
    }
    /// <summary>
    /// Enumerating `deviceLists` runs the query, and each DTO is changed in place before it is
    /// collected.
    /// </summary>
    public List<DeviceListDto> CheckPolicyStatus(IQueryable<DeviceListDto> deviceLists, Policy policy)
    {
        var ModificationTime = policy.ModificationTime;
        var deviceListDtos = new List<DeviceListDto>();
        foreach (var device in deviceLists)
        {
            // A device last seen before the policy changed is Assigned, and one seen after is
            // InUse. On an exact tie neither branch runs, so the incoming status is kept.
            if (device.LastSeenTime < ModificationTime)
            {
                device.DevicePolicyStatus = DevicePolicyStatus.Assigned;
            }
            else if (device.LastSeenTime > ModificationTime)
            {
                device.DevicePolicyStatus = DevicePolicyStatus.InUse;
            }
            deviceListDtos.Add(device);
        }
        return deviceListDtos;
    }

    [HttpPost("checkGroupOrDeviceHasPolicy")]
    public async Task<IActionResult> CheckGroupOrDeviceHasPolicy([FromBody] GroupOrDevicePolicy groupOrDevicePolicy)
    {
        // A missing or unparseable body gives 400.
        if (groupOrDevicePolicy == null)
        {
            return BadRequest();
        }
        var groupIds = groupOrDevicePolicy.GroupsList;
        var deviceIds = groupOrDevicePolicy.DevicesList;
        var userIds = groupOrDevicePolicy.UsersList;

        // With all three lists empty, the lists are echoed back and no query runs.
        if (groupIds.Count() == 0 && deviceIds.Count() == 0 && userIds.Count() == 0)
        {
            return Ok(new
            {
               groupsList = groupIds, 
               devicesList = deviceIds ,
               userList = userIds
            });
        }
        
        // Ids that no other policy holds are collected as invalid, so what should remain are
        // groups already bound to a different policy. The device and user blocks follow the same
        // pattern.
        if (groupIds.Count() != 0)
        {
            var existingGroups = await _context.GroupPolicies
                .Where(x => x.PolicyId != groupOrDevicePolicy.PolicyId)
                .Select(x => x.GroupId)
                .ToListAsync();
            var InvalidGroups = new List<Guid>();
            foreach (var groupId in groupIds)
            {
                if (!existingGroups.Contains(groupId))
                {
                    InvalidGroups.Add(groupId);
                }
            }
            if (InvalidGroups.Any())
            {
                // `RemoveRange` is called with a collection of ids rather than an index and count.
                groupIds.RemoveRange(InvalidGroups);
            }
        }

        if (deviceIds.Count() != 0)
        {
            var existingDevices = await _context.DevicePolicies
                .Where(x => x.PolicyId != groupOrDevicePolicy.PolicyId)
                .Select(x => x.DeviceId)
                .ToListAsync();
            var InvalidDevices = new List<Guid>();
            foreach (var deviceId in deviceIds)
            {
                if (!existingDevices.Contains(deviceId))
                {
                    InvalidDevices.Add(deviceId);
                }
            }
            if (InvalidDevices.Any())
            {
                deviceIds.RemoveRange(InvalidDevices);
            }
        }

        if (userIds.Count() != 0)
        {
            var existingUsers = await _context.UserPolicies
                .Where(x => x.PolicyId != groupOrDevicePolicy.PolicyId)
                .Select(x => x.UserId)
                .ToListAsync();
            var InvalidUsers = new List<Guid>();
            foreach(var userId in userIds)
            {
                if (!existingUsers.Contains(userId))
                {
                    InvalidUsers.Add(userId);
                }
            }
            if (InvalidUsers.Any())
            {
                userIds.RemoveRange(InvalidUsers);
            }
        }
        
        // If any target is still bound to another policy, the narrowed lists go to the conflict
        // check. The response then becomes a list of conflicts instead of the echoed lists.
        if (deviceIds.Count() != 0 || groupIds.Count() != 0 || userIds.Count() !=0)
        {
            // Keeps the original `PolicyId` and `PolicyEntry` so that `GetConflictedSettings`
            // excludes this policy and compares against the same entry.
            var GroupOrDevicePolicy = new GroupOrDevicePolicy()
            {
                PolicyId = groupOrDevicePolicy.PolicyId,
                GroupsList = groupIds,
                DevicesList = deviceIds,
                UsersList = userIds,
                PolicyEntry = groupOrDevicePolicy.PolicyEntry
            };

            var conflictedSettings = await GetConflictedSettings(GroupOrDevicePolicy);
            return conflictedSettings;
        }
        // Reached only when no posted target has another policy. The key here is "userList".
        return Ok(new
        {
            groupsList = groupIds,
            devicesList = deviceIds,
            userList = userIds
        });
    }

    /// <summary>
    /// For each posted group, device and user, lists the other policies assigned to it that set a
    /// setting the posted policy entry also sets.
    /// </summary>
    private async Task<IActionResult> GetConflictedSettings(GroupOrDevicePolicy groupOrDevicePolicy)
    {
        // A null entry becomes an empty object, which yields no names and therefore no conflicts.
        var entry = groupOrDevicePolicy.PolicyEntry == null ? new JObject() : JObject.FromObject(groupOrDevicePolicy.PolicyEntry);
        // Names come from a nested "properties" object when present. Otherwise they come from the
        // top level, including when "properties" is not an object.
        var entryProperties = entry["properties"] as JObject ?? entry;
        // First letters are uppercased with en-US rules and the two change markers are dropped.
        // For example, `{"properties":{"screenLock":1,"changePolicy":1}}` gives ["ScreenLock"].
        var entryNames = entryProperties.Properties()
            .Select(x => x.Name.FirstCharToUpper(new CultureInfo("en-US")))
            .Where(x => x != "ChangePolicy" && x != "AssignChange")
            .ToList();

        // Id-to-name maps for the targets. An assignment whose target is not found gets a null
        // name from `GetValueOrDefault`.
        var groupNames = await _context.Groups.Where(x => groupOrDevicePolicy.GroupsList.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Name);
        var deviceNames = await _context.Devices.Where(x => groupOrDevicePolicy.DevicesList.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Name);
        var userNames = await _context.Users.Where(x => groupOrDevicePolicy.UsersList.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Name);

        // Holds one pair per target and per other policy assigned to it, so the same policy can
        // appear under several names.
        var assigned = new List<(string Name, Guid PolicyId)>();
        assigned.AddRange((await _context.GroupPolicies.Where(x => groupOrDevicePolicy.GroupsList.Contains(x.GroupId) && x.PolicyId != groupOrDevicePolicy.PolicyId)
            .ToListAsync()).Select(x => (groupNames.GetValueOrDefault(x.GroupId), x.PolicyId)));
        assigned.AddRange((await _context.DevicePolicies.Where(x => groupOrDevicePolicy.DevicesList.Contains(x.DeviceId) && x.PolicyId != groupOrDevicePolicy.PolicyId)
            .ToListAsync()).Select(x => (deviceNames.GetValueOrDefault(x.DeviceId), x.PolicyId)));
        assigned.AddRange((await _context.UserPolicies.Where(x => groupOrDevicePolicy.UsersList.Contains(x.UserId) && x.PolicyId != groupOrDevicePolicy.PolicyId)
            .ToListAsync()).Select(x => (userNames.GetValueOrDefault(x.UserId), x.PolicyId)));

        // Each distinct policy is loaded once with its properties and creator.
        var policyIds = assigned.Select(x => x.PolicyId).Distinct().ToList();
        var policies = await _context.Policies.Include(x => x.PolicyProperties).Include(x => x.CreatedByUser)
            .Where(x => policyIds.Contains(x.Id)).ToListAsync();

        var conflicts = new List<ConflictedPolicySettings>();
        foreach (var (name, policyId) in assigned)
        {
            // `First` finds the policy among those loaded for the assigned ids.
            var policy = policies.First(x => x.Id == policyId);
            // Matching is exact and case-sensitive, so a stored name overlaps only if it equals
            // the uppercased entry name.
            var settings = policy.PolicyProperties.Select(x => x.Name).Where(entryNames.Contains).Distinct().ToList();
            if (!settings.Any())
                continue;

            conflicts.Add(new ConflictedPolicySettings
            {
                Name = name,
                PolicyId = policy.Id,
                PolicyName = policy.Name,
                Settings = settings,
                IsAdmin = policy.CreatedByUser?.Role == UserRole.Administrator
            });
        }

        // Pairs whose policy shares no setting with the entry are left out, so an empty list means
        // no conflicts.
        return Ok(conflicts);
    }
}
