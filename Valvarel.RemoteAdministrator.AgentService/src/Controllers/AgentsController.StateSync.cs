/*
 * Applies a status snapshot reported by an agent to its stored Agent and Device records, then
 * answers with the policy settings the agent should use. The agent comes from Redis when caching
 * is on and an entry exists; otherwise it is loaded from the database with its device collections
 * and written to the cache. Cached entities are attached as Unchanged and forced to Modified only
 * when the change tracker sees changes before the main save. After copying hardware, platform,
 * memory, antivirus and protection fields, merging adapters, disks, applications and locations,
 * recording users and computing risk, the method saves, refreshes the cache, then handles group
 * placement, licensing and policy settings.
 */
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.Diagnostics;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {
        /// <summary>
        /// Returns 400 for a null snapshot, 404 when no agent has agentId, true for mobile agents,
        /// and otherwise the mobile or desktop policy settings. The snapshot's Device block may be
        /// null, and device fields then fall back to null, 0 or an empty list. SaveChangesAsync
        /// runs several times along the way, so this method does not roll back changes saved by
        /// earlier calls if a later step throws.
        /// </summary>
        private async Task<IActionResult> PrivateSyncAgent(Guid agentId, AgentSnapshot snapshot)
        {
            if (snapshot == null)
                return BadRequest();

            // cachedAgent records whether the agent came from Redis; later it decides whether
            // entity states are forced to Modified before the main save.
            Agent agent = null;
            Agent cachedAgent = null;

            if (ValvarelWebHost.IsRedisInUse())
            {
                cachedAgent = RedisHelper.GetInfoWithAgentId(agentId);
                if (cachedAgent != null)
                {
                    agent = cachedAgent;
                    // Setting the state attaches the cached agent and its device to this context
                    // as Unchanged, so later edits are tracked without being inserted. Only these
                    // two entities are attached this way, not their collections.
                    _context.Entry(agent).State = EntityState.Unchanged;
                    _context.Entry(agent.Device).State = EntityState.Unchanged;
                }
            }

            if (cachedAgent == null)
            {
                // These includes load every device collection that the synchronizers, location
                // trimming and hardware check below work on.
                agent = await _context.Agents
                    .Include(x => x.Device)
                    .Include(x => x.Device.DeviceIdentifiers)
                    .Include(x => x.Device.NetworkAdapters)
                    .Include(x => x.Device.StorageDisks)
                    .Include(x => x.Device.InstalledApplications)
                    .Include(x => x.Device.DeviceLocations)
                    .Include(x => x.Device.WindowsUpdates)
                    .FirstOrDefaultAsync(x => x.Id == agentId);

                if (ValvarelWebHost.IsRedisInUse())
                {
                    // The agent is passed to the cache before the null check below, so a null
                    // lookup result is passed as well.
                    RedisHelper.SetInfoWithAgentId(agentId, agent);
                }
            }

            if (agent == null)
            {
                return NotFound();
            }

            DateTime now = DateTime.UtcNow;

            // Copies of the stored device and the incoming device are taken before any field is
            // overwritten, so the hardware-change check compares the old values with the new ones.
            var oldDevice = new Device();
            var newDevice = new DeviceSnapshot();
            ObjectCopier.CopyProperties(agent?.Device, oldDevice);
            ObjectCopier.CopyProperties(snapshot?.Device, newDevice);
            await NotificationHelper.CheckHardwareChangeForNotifications(_context, oldDevice, newDevice);

            agent.Device.Manufacturer = snapshot.Device?.Manufacturer;
            agent.Device.Model = snapshot.Device?.Model;
            agent.Device.CpuBrand = snapshot.Device?.CpuBrand;
            agent.Device.CpuVendor = snapshot.Device?.CpuVendor;
            agent.Device.ProcessorCount = snapshot.Device == null ? 0 : snapshot.Device.ProcessorCount;
            agent.Device.DeviceToken = snapshot.Device?.DeviceToken;
            // Missing platform numbers become 0; these stored values feed the platform name
            // computed further down.
            agent.Device.PlatformType = snapshot.Device?.Platform?.Type ?? 0;
            agent.Device.PlatformProductType = snapshot.Device?.Platform?.ProductType ?? 0;
            agent.Device.PlatformSuiteMask = snapshot.Device?.Platform?.SuiteMask ?? 0;
            agent.Device.PlatformVersion = snapshot.Device?.Platform?.Version;
            agent.Device.PlatformServicePack = snapshot.Device?.Platform?.ServicePack;

            // Looks up the device user by device and active username; a match only gets a new
            // last-seen time, and otherwise a row is added. A null ActiveUser is matched and
            // stored as it is.
            var deviceUser = await _context.DeviceUsers.FirstOrDefaultAsync(x => x.DeviceId == agent.DeviceId && x.Username == snapshot.ActiveUser);
            if (deviceUser != null)
            {
                deviceUser.LastSeenTime = DateTime.UtcNow;
            }
            else
            {
                var deviceUserModel = new DeviceUser
                {
                    Id = Guid.NewGuid(),
                    DeviceId = agent.DeviceId,
                    Username = snapshot.ActiveUser,
                    LastSeenTime = DateTime.UtcNow
                };
                await _context.DeviceUsers.AddAsync(deviceUserModel);
            }

            agent.Device.UserName = snapshot.Device?.UserName;
            agent.Device.Locale = snapshot.Device?.Locale;
            // The language is derived from the reported culture string, and English is used when
            // the device block or its language is missing.
            agent.Device.Language = snapshot.Device?.Language?.GetLanguageFromCulture() ?? Language.English;
            agent.Device.TimezoneName = snapshot.Device?.Timezone?.Name;
            agent.Device.TimezoneOffset = snapshot.Device?.Timezone?.Offset ?? 0;
            // The name is built from the stored values just set, so it follows their 0 or null
            // defaults when the snapshot lacks platform data.
            agent.Device.PlatformName = PlatformInfo.GetPlatformName(agent.Device.PlatformType, agent.Device.PlatformProductType, agent.Device.PlatformSuiteMask, agent.Device.PlatformVersion);
            // A reported AArch64 architecture is stored as Amd64; any other value is stored as
            // given, or 0 when there is no device block.
            if (snapshot.Device?.Architecture == DeviceArchitecture.AArch64)
            {
                agent.Device.Architecture = DeviceArchitecture.Amd64;
            }
            else
            {
                agent.Device.Architecture = snapshot.Device?.Architecture ?? 0;
            }


            // A missing adapter or disk list is passed to the synchronizer as an empty list rather
            // than null.
            new NetworkAdapterSynchronizer(agent.Device)
                .Sync(snapshot.Device?.NetworkAdapters ?? new List<NetworkAdapterDto>(), agent.Device.NetworkAdapters);

            new StorageDiskSynchronizer(agent.Device)
                .Sync(snapshot.Device?.StorageDisks ?? new List<StorageDiskDto>(), agent.Device.StorageDisks);

            if (snapshot.DeviceLocationDto != null)
            {
                // Each sync that reports a location appends one point, and the history cap is
                // applied afterwards.
                agent.Device.DeviceLocations.Add(new DeviceLocation
                {
                    DeviceId = agent.DeviceId,
                    Latitude = snapshot.DeviceLocationDto.Latitude,
                    Longitude = snapshot.DeviceLocationDto.Longitude,
                });

                // The global MaximumLocationHistory setting is the starting cap; a missing or
                // non-numeric value falls back to the restore default.
                if (!int.TryParse(_context.Settings.FirstOrDefault(x => x.Key == "MaximumLocationHistory")?.Value, out int maximumNumberOfLocations))
                {
                    maximumNumberOfLocations = GeneralVariables.MaximumLocationHistoryCountRestore;
                }

                // When the device's group has an owner, that owner's partner settings override the
                // global cap. For AnotherUser groups, a permitted user with the Partner role
                // replaces the owner when one exists. Example: global cap 50, partner settings say
                // 20, so the cap becomes 20.
                if (agent.Device.GroupId != null)
                {
                    var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == agent.Device.GroupId);

                    if (group != null && group.UserId != null)
                    {
                        var permitedGroupUsers = await _context.PermittedGroups.Where(x => x.GroupId == agent.Device.GroupId).Select(x => x.UserId).ToListAsync();

                        Guid userId = group.UserId.Value;

                        if (group.ResellerType == ResellerType.AnotherUser)
                        {
                            var partnerUser = await _context.Users.FirstOrDefaultAsync(x => permitedGroupUsers.Contains(x.Id) && x.Role == UserRole.Partner);
                            if (partnerUser != null)
                            {
                                userId = partnerUser.Id;
                            }
                        }

                        var settingsForPartnerUser = await _context.SettingsForPartnerUser.FirstOrDefaultAsync(x => x.UserId == userId);
                        if (settingsForPartnerUser != null)
                        {
                            // A settings row whose JSON deserializes to null leaves the earlier
                            // cap in place.
                            var settingTypeForPartner = JsonConvert.DeserializeObject<SettingTypeForPartner>(settingsForPartnerUser.Value);
                            if (settingTypeForPartner != null)
                                maximumNumberOfLocations = settingTypeForPartner.MaximumLocationHistory;
                        }
                    }
                }

                // At most the single oldest location is removed per sync. Example: cap 10 with 10
                // stored, plus the new point makes 11, and one removal brings it back to 10. A
                // history already well over the cap shrinks by only one each time.
                if (agent.Device.DeviceLocations.Count > maximumNumberOfLocations)
                {
                    agent.Device.DeviceLocations.Remove(agent.Device.DeviceLocations.OrderBy(x => x.CreationTime).FirstOrDefault());
                }
            }

            if (snapshot.Device != null)
            {
                // A new agent's full application list goes through the synchronizer. Otherwise the
                // list is treated as changes: each entry is looked up by ProductId on this device,
                // then added if unknown and not deleted, removed if known and deleted, or updated
                // if known. An unknown entry flagged as deleted is ignored.
                if (snapshot.Device.IsNewAgent)
                {
                    new InstalledApplicationSynchronizer(agent.Device)
                        .Sync(snapshot.Device?.InstalledApplications ?? new List<InstalledApplicationDto>(), agent.Device.InstalledApplications);
                }
                else if (snapshot.Device.InstalledApplications != null)
                {
                    foreach (var installedApplication in snapshot.Device.InstalledApplications)
                    {
                        // This runs one database query per reported application.
                        var applicationInDb = await _context.InstalledApplications
                            .FirstOrDefaultAsync(x => x.ProductId == installedApplication.ProductId && x.DeviceId == agent.DeviceId);

                        if (applicationInDb == null && !installedApplication.IsDeleted)
                        {
                            _context.InstalledApplications.Add(new InstalledApplication
                            {
                                DeviceId = agent.DeviceId,
                                Name = installedApplication.Name,
                                ProductId = installedApplication.ProductId,
                                Publisher = installedApplication.Publisher,
                                Version = installedApplication.Version
                            });
                        }
                        else
                        {
                            if (applicationInDb is not null)
                            {
                                if (installedApplication.IsDeleted)
                                {
                                    _context.InstalledApplications.Remove(applicationInDb);
                                }
                                else
                                {
                                    applicationInDb.Name = installedApplication.Name;
                                    applicationInDb.Publisher = installedApplication.Publisher;
                                    applicationInDb.Version = installedApplication.Version;
                                }
                            }
                        }
                    }
                }
            }

            agent.AntivirusDatabaseVersion = snapshot.Antivirus?.DatabaseVersion;
            agent.AntivirusEngineVersion = snapshot.Antivirus?.EngineVersion;
            agent.GbsDatabaseVersion = snapshot.Antivirus?.GbsDatabaseVersion;
            agent.PesDatabaseVersion = snapshot.Antivirus?.PesDatabaseVersion;
            agent.UasDatabaseVersion = snapshot.Antivirus?.UasDatabaseVersion;
            // Memory values fall back to 0 when the device block or its memory data is missing.
            agent.Device.MemoryLoad = snapshot.Device?.Memory?.MemoryLoad ?? 0;
            agent.Device.TotalPhysical = snapshot.Device?.Memory?.TotalPhysical ?? 0;
            agent.Device.AvailablePhysical = snapshot.Device?.Memory?.AvailablePhysical ?? 0;
            agent.Device.TotalPageFile = snapshot.Device?.Memory?.TotalPageFile ?? 0;
            agent.Device.AvailablePageFile = snapshot.Device?.Memory?.AvailablePageFile ?? 0;
            agent.Device.TotalVirtual = snapshot.Device?.Memory?.TotalVirtual ?? 0;
            agent.Device.AvailableVirtual = snapshot.Device?.Memory?.AvailableVirtual ?? 0;

            // The integer form of the remote address is stored in HostAddress. The string form is
            // stored in OldHostAddress and is used to pick the subnet.
            var ip = this.GetRemoteIpAddressInt();

            var agentState = snapshot.State;
            // A running agent whose antivirus reports it needs an update is set to UpdateNeeded.
            // This happens before the update subtasks are set, so they see the adjusted state.
            if (snapshot.Antivirus != null && snapshot.Antivirus.NeedUpdate && agentState == AgentState.Running)
            {
                agentState = AgentState.UpdateNeeded;
            }

            await AgentHelper.SetUpdateSubtasksOfAgent(agent, agentState, _context);
            agent.State = agentState;
            agent.IsWebProtectionEnabled = snapshot.IsWebProtectionEnabled;
            agent.IsPersonalFirewallActive = snapshot.IsPersonalFirewallActive;
            agent.IsEmailProtectionEnabled = snapshot.IsEmailProtectionEnabled;
            agent.IsRealtimeProtectionEnabled = snapshot.IsRealtimeProtectionEnabled;
            agent.IsAntivirusNeedToUpdate = snapshot.Antivirus != null ? snapshot.Antivirus.NeedUpdate : false;
            agent.LastSeenTime = now;
            agent.HostAddress = ip;
            agent.NotificationState = snapshot.NotificationState;
            agent.IsSystemTrayDisabled = snapshot.IsSystemTrayDisabled;
            agent.IsExternalDriveManagementAllowed = snapshot.IsExternalDriveManagementAllowed;
            agent.Device.LastSeenTime = now;
            agent.Device.HostAddress = ip;
            agent.Device.OldHostAddress = this.GetRemoteIPAddress();
            // Subnet is the mask of the adapter whose IPv4 address equals the request's remote
            // address, or an empty string when no adapter matches.
            agent.Subnet = agent.Device?.NetworkAdapters?.FirstOrDefault(x => x.IPv4Address == agent.Device.OldHostAddress)?.IPv4SubnetMask ?? "";
            agent.Device.UniqueId = snapshot.Device?.DeviceUniqueId;

            // Risk is computed after every protection and antivirus field has been set, so it
            // reflects this snapshot.
            var riskValue = DevicesModelHelper.GetDeviceRiskValue(agent);
            // Risk over 70 is High, 1 to 70 is Medium, and exactly 0 is NoRisk. A negative value
            // leaves the previous level in place.
            if (riskValue > 70)
            {
                agent.RiskLevel = RiskLevel.High;
            }
            else if (riskValue <= 70 && riskValue > 0)
            {
                agent.RiskLevel = RiskLevel.Medium;
            }
            else if (riskValue == 0)
            {
                agent.RiskLevel = RiskLevel.NoRisk;
            }

            if (snapshot.ActiveUser != null && !string.IsNullOrEmpty(snapshot.ActiveUser))
            {
                // An existing user with this name counts only if it is local or comes from an LDAP
                // server. If none exists, a new inactive local user is created and saved first,
                // and its Id is then used for the device link row.
                var activeUser = await _context.Users.FirstOrDefaultAsync(x => x.Name == snapshot.ActiveUser && (x.IsLocalUser == true || x.LdapServerId != null));

                if (activeUser == null)
                {
                    User user = new User();
                    user.Name = snapshot.ActiveUser;
                    user.SumOfPageId = PageId.Undefined;
                    user.WritePermissionId = PageId.Undefined;
                    user.Role = UserRole.Valvarel;
                    user.IsLocalUser = true;
                    user.IsActive = false;

                    _context.Users.Add(user);

                    await _context.SaveChangesAsync();

                    LocalUserDevice localUserDevice = new LocalUserDevice();
                    localUserDevice.DeviceId = agent.DeviceId;
                    localUserDevice.UserId = user.Id;

                    _context.LocalUserDevices.Add(localUserDevice);

                    await _context.SaveChangesAsync();
                }
                else
                {
                    // An existing link between the user and the device only gets its modification
                    // time refreshed; a missing link is added.
                    var localUserDevice = await _context.LocalUserDevices.FirstOrDefaultAsync(x => x.UserId == activeUser.Id && x.DeviceId == agent.DeviceId);

                    if (localUserDevice == null)
                    {
                        LocalUserDevice newLocalUserDevice = new LocalUserDevice();
                        newLocalUserDevice.DeviceId = agent.DeviceId;
                        newLocalUserDevice.UserId = activeUser.Id;

                        _context.LocalUserDevices.Add(newLocalUserDevice);

                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        localUserDevice.ModificationTime = DateTime.UtcNow;
                        await _context.SaveChangesAsync();
                    }
                }
            }

            // For a cached agent, setting Modified marks every property of the agent and its
            // device as changed, so all their columns are written rather than only the detected
            // edits.
            if (ValvarelWebHost.IsRedisInUse() && cachedAgent != null && _context.ChangeTracker.HasChanges())
            {
                _context.Entry(agent).State = EntityState.Modified;
                _context.Entry(agent.Device).State = EntityState.Modified;
            }

            await _context.SaveChangesAsync();

            #region SyncDataInRedis
            if (ValvarelWebHost.IsRedisInUse())
            {
                // The cache is rewritten only when an entry still exists, so an entry removed in
                // the meantime is not recreated here.
                cachedAgent = RedisHelper.GetInfoWithAgentId(agentId);
                if (cachedAgent != null)
                {
                    RedisHelper.SetInfoWithAgentId(agentId, agent);
                }
            }
            #endregion

            Guid? installLocation = agent.Device.GroupId;
            // A device without a group is placed in the group named by its install location. This
            // only happens when the location parses as a Guid and that group exists. An existing
            // cache entry is refreshed again once the new GroupId is saved.
            if (installLocation == null && !string.IsNullOrEmpty(snapshot.Device?.InstallLocation))
            {
                if (Guid.TryParse(snapshot.Device.InstallLocation, out Guid installLocationGuid))
                {
                    var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == installLocationGuid);
                    if (group != null)
                    {
                        agent.Device.GroupId = group.Id;
                        await _context.SaveChangesAsync();
                        if (ValvarelWebHost.IsRedisInUse() && RedisHelper.GetInfoWithAgentId(agentId) != null)
                        {
                            RedisHelper.SetInfoWithAgentId(agentId, agent);
                        }
                    }
                }
            }

            // Mobile agents stop after the state save, with no licence or policy evaluation.
            if (agent.Type == AgentType.MobileAgent)
            {
                return Ok(true);
            }

            var remoteLicensedUser = await RemoteLicensedUserHelper.GetRemoteLicensedUser(_context, agent.Device);
            // The licence flag depends only on whether a remote licensed user is found for the
            // device.
            agent.IsHaveLicense = remoteLicensedUser != null;

            // The same policy object is passed to ManagePolicies and then to the settings helper.
            // The save in between persists IsHaveLicense and any changes ManagePolicies made.
            var policy = new PolicyManagement();
            await ManagePolicies(agent, policy, snapshot.ActiveUser);

            await _context.SaveChangesAsync();

            // Android and iOS devices receive mobile settings; every other platform receives agent
            // settings.
            if (agent.Device.PlatformType == DevicePlatform.Android || agent.Device.PlatformType == DevicePlatform.Ios)
            {
                var settingsForMobile = await PolicyHelper.GetSettingsOfPolicyForMobile(_context, agent, policy);

                return Ok(settingsForMobile);
            }
            else
            {
                var settingsForAgent = await PolicyHelper.GetSettingsOfPolicyForAgent(_context, agent, policy);

                return Ok(settingsForAgent);
            }
        }
    }
}
