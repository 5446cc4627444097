/*
 * Handles a PATCH of an agent's snapshot. It records user-session state changes, per-user device
 * rows, license links, statistics and installed applications, then returns the agent's merged
 * settings. The single method runs in a fixed order: it loads the agent and its ESW state row,
 * adds NSW/USW state rows, and saves. It then adds local users and saves, adds the statistics
 * interval, and loads the settings sources. After updating the agent and adding device, user and
 * application rows in one save, it adds the license row if any. Finally it stores one GroupPolicy
 * per non-empty settings entry and returns the same settings in the response.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Contracts;
using Valvarel.RemoteAdministrator.Common.Metadata;
using Valvarel.RemoteAdministrator.Common.Utilities;
using Valvarel.RemoteAdministrator.Context.Context;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Services.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class AgentsController : Controller
    {
        /// <summary>
        /// Each SaveChangesAsync below commits only what was added since the previous one, so a
        /// later exception leaves the earlier steps already persisted.
        /// </summary>
        [HttpPatch]
        [Route("{agentId:guid}/snapshot")]
        public async Task<IActionResult> UpdateSnapshotAync(Guid agentId, [FromBody] AgentSnapshot snapshot)
        {
            Agent agent = null;
            // Soft-deleted agents are excluded, so a snapshot for a deleted agent gets 400 just
            // like an unknown id.
            agent = await _applicationContext.Agents.FirstOrDefaultAsync(a => a.Id == agentId && !a.IsDeleted);
            
            // The body is checked only after the agent query, so a null snapshot still costs one
            // database round trip before the 400.
            if (agent == null || snapshot == null) 
                return BadRequest();
            
            // LogonTime arrives as a string; a missing value stays null and later decides which
            // state branch runs.
            DateTime? CurrentUserLogon = snapshot.LogonTime == null ?
                null : DateTime.Parse(snapshot.LogonTime);
            // Only ESW rows are read. The query has no ordering, so if several ESW rows exist for
            // the agent, the one returned is up to the database.
            AgentState snapshotState = await _applicationContext
                .AgentStates
                .FirstOrDefaultAsync(x => x.AgentId == agentId && x.State == AgentStates.ESW);

            // IntervalId stays null unless the ESW row links to an interval and the snapshot
            // arrives shortly after that row's last update.
            long? IntervalId = null;
            if (snapshotState != null && snapshotState.IntervalId != null && snapshotState.UpdatedAt != null && snapshot.CreatedAt != null)
            {
                // OtherInfo of the ESW row is parsed as a time and must be more than 60 seconds
                // later than the reported logon time before the interval is reused.
                if((DateTime.Parse(snapshotState.OtherInfo) - DateTime.Parse(snapshot.LogonTime)).TotalSeconds > 60)
                {//То есть прошло больше минуты
                    DateTime snapshotCreatedAt = (DateTime)snapshot.CreatedAt;
                    // The snapshot must not predate the ESW row's update; earlier snapshots never
                    // inherit the interval.
                    if (snapshotState.UpdatedAt <= snapshotCreatedAt)
                    {
                        TimeSpan timeDifference = (TimeSpan)(snapshotCreatedAt - snapshotState.UpdatedAt);
                        // Example: UpdatedAt 10:00:00 and CreatedAt 10:00:15 give 15 s, so the
                        // interval is reused; CreatedAt 10:00:25 gives 25 s and IntervalId stays
                        // null.
                        if (timeDifference.TotalSeconds <= 20)
                            IntervalId = snapshotState.IntervalId;
                    }
                }
            }

            // A logon time that differs from the ESW row's CreatedAt counts as a user change; with
            // no ESW row at all, any reported logon time also enters this branch.
            if (CurrentUserLogon != null && CurrentUserLogon != snapshotState?.CreatedAt)
            {
                // FirstAsync throws when the PolicyManagement table is empty, so at least one
                // policy row is required whenever this branch runs.
                PolicyManagement policy = await _applicationContext.PolicyManagement.FirstAsync();

                // The open ESW period is closed at the logon time, and an NSW row starts at that
                // same time.
                if (agent != null && snapshotState != null && snapshotState.State == AgentStates.ESW)
                {
                    //Записываем 1 время завершения неактивности
                    //Записываем 2 изменения состояния            
                    snapshotState.FinishedAt = CurrentUserLogon;

                    // IsWarning compares whole-policy minutes with elapsed time. For example, ESW
                    // created at 09:00, logon at 09:10 and WarningStartTimeInactivity 15 give 10 <
                    // 15, so IsWarning is true.
                    await _applicationContext.AgentStates.AddAsync(
                        new AgentState
                        {
                            AgentId = agentId,
                            AgentPlatformId = agent.AgentPlatformId,
                            State = AgentStates.NSW,
                            OtherInfo = DateTime.Now.ToString(CommonConstants.AdministratorDotNetDateTimeFormat),
                            Version = snapshot.Version,
                            IsWarning = ((DateTime)CurrentUserLogon - snapshotState.CreatedAt)?.TotalMinutes < (int)policy.WarningStartTimeInactivity,
                            CreatedAt = CurrentUserLogon
                        });
                }                    
                else
                {
                    if (CurrentUserLogon != null && snapshotState != null)
                    {
                        await _applicationContext.AgentStates.AddAsync(
                            new AgentState
                            {
                                AgentId = agentId,
                                AgentPlatformId = agent.AgentPlatformId,
                                State = AgentStates.NSW,
                                Version = snapshot.Version,
                                IsWarning = ((DateTime)CurrentUserLogon - snapshotState.CreatedAt)?.TotalMinutes < (int)policy.WarningStartTimeInactivity,
                                CreatedAt = CurrentUserLogon
                            });
                    }
                }

                // The USW row is added on every pass through this branch, carrying the IntervalId
                // chosen above and the current local time in OtherInfo.
                await _applicationContext.AgentStates.AddAsync(
                    new AgentState
                    {
                        AgentId = agentId,
                        AgentPlatformId = agent.AgentPlatformId,
                        IntervalId = IntervalId,
                        State  = AgentStates.USW,
                        OtherInfo = DateTime.Now.ToString(CommonConstants.AdministratorDotNetDateTimeFormat),
                        Version = snapshot.Version
                    });
            }
            else 
                if(snapshotState != null && snapshotState.State == AgentStates.NSW)
            {
                //Если не было смены пользователя
                //Записываем 1 изменения состояния
                //Записываем время завершения неактивности
                await _applicationContext.AgentStates.AddAsync(
                    new AgentState
                    {
                        AgentId = agentId,
                        AgentPlatformId = agent.AgentPlatformId,
                        State = AgentStates.USW,
                        IntervalId = IntervalId,
                        OtherInfo = DateTime.Now.ToString(CommonConstants.AdministratorDotNetDateTimeFormat),
                        Version = snapshot.Version
                    });

                // Unlike the branch above, FinishedAt here takes CurrentUserLogon, which may be
                // null on this path.
                snapshotState.FinishedAt = CurrentUserLogon;
            }            

            // State changes are committed before any user or license data, so they persist even if
            // a later step throws.
            await _applicationContext.SaveChangesAsync();

            // Select is lazy; the rows are built when AddRangeAsync enumerates them. Boolean
            // change flags become 0/1 and every row gets the server's current UTC time.
            var managerSnapshots = snapshot.Users.Select(u => new LocalUserDevice
            {
                UserId = u.Sid,
                DeviceId = agentId,
                Root = false,
                TimeUtc = DateTime.UtcNow,
                UserName = u.UserName,
                Interactive = false,
                IsRest = false,
                Created = u.Created ? 1 : 0,
                Updated = u.Updated ? 1 : 0,
                Deleted = u.Deleted ? 1 : 0
            });


            await _applicationContext.LocalUserDevices.AddRangeAsync(managerSnapshots);
            await _applicationContext.SaveChangesAsync();

            var licenseData = snapshot.LicenseData;

            // Install and activation dates are parsed only when present, otherwise left null.
            DateTime? installDateTime = licenseData.InstallDate == null ? default(DateTime?) : DateTime.Parse(licenseData.InstallDate);
            DateTime? activatedDateTime = licenseData.ActivateDate == null ? default(DateTime?) : DateTime.Parse(licenseData.ActivateDate);

            // Emails are trimmed and lower-cased before matching NormalizedEmail; the manager
            // lookup runs even when the email is null.
            string managerEmail = licenseData.ManagerEmail?.Trim().ToLower();
            string partnerEmail = licenseData.PartnerEmail?.Trim().ToLower();

            var managerUserTask = await _applicationContext.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == managerEmail);
            // An empty or missing partner email skips the query and leaves the partner user null.
            var partnerUserTask = string.IsNullOrEmpty(partnerEmail)
                ? null
                : await _applicationContext.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == partnerEmail);
            
            // A missing IsInst counts as installed: null gives true, 0 gives false and any other
            // value gives true.
            bool isInst = licenseData.IsInst == null || licenseData.IsInst != 0;
            RemoteLicensedUserDto remoteLicensedUserDto = null;            
            
            // This first pass only decides whether isInst stays true; the DTO built here is
            // rebuilt before it is stored.
            if (isInst && licenseData.InstallDate != null) // lic_prod - чтобы данные о локальном лицензированиии записывались только 1 раз
            {
                if (managerUserTask != null)
                    remoteLicensedUserDto = new RemoteLicensedUserDto
                    {
                        DeviceId = agentId,
                        PartnerUserId = partnerUserTask?.Id,
                        ManagerUserId = managerUserTask.Id,
                        Created = installDateTime,
                        Activated = activatedDateTime
                    };

                // Without a matching manager user no DTO exists, so isInst becomes false and no
                // license row or extra save happens later.
                if (remoteLicensedUserDto == null || (remoteLicensedUserDto.PartnerUserId == null && remoteLicensedUserDto.ManagerUserId == default))
                    isInst = false;
            }
            // Statistics are turned into an interval entity stamped with server UTC time. It is
            // saved only when deserialization yields one.
            var firtsInterval = AgentsMapper.DeSerializeStatistics(snapshot.Statistics, agentId, DateTime.UtcNow);

            if (firtsInterval != null)
            {
                _applicationContext.Add(firtsInterval);
                await _applicationContext.SaveChangesAsync();
            }

            // All settings sources are keyed by the agent's SettingId; settingData is used both as
            // the result's base and as the Root group entry.
            SettingAgentMobileDto settingsForMobileDto = await _settingRepositoryService.GetForAgentMobileAsync(agent.SettingId, default);
            SettingAgentDto settingsForAgentDto = await _settingRepositoryService.GetForAgentAsync(agent.SettingId);

            byte[] settingData = await _settingRepositoryService.GetSettingsForUserAsync(agent.SettingId);

            Group configurationGroup = null;
            // An empty ConfiguredBy means no collective settings. A non-empty id that matches no
            // group makes FirstAsync throw.
            if (agent.ConfiguredBy != Guid.Empty)
                configurationGroup = await _applicationContext.Groups.FirstAsync(g => g.Id == agent.ConfiguredBy);

            IList<Guid> policies = await _policyService.GetPoliciesForAgent(agent.Id);
            User parentUser = await _userService.GetUserByIdAsync(agent.DeviceParentId);

            SettingsForPartnerUser licences = await _policyService.GetPartnerRequiredSettingsAsync(agent.Id);
            // CreatedAt is converted to UTC, formatted with the UTC format and parsed back, so
            // ForceTime keeps only what that format holds; without CreatedAt the server's UTC now
            // is used.
            DateTime forceTime = snapshot.CreatedAt == null ? DateTime.UtcNow : DateTime.Parse(snapshot.CreatedAt?.ToUniversalTime().ToString(CommonConstants.AdministratorDotNetUtcDateTimeFormat));
            // Each application row stores its Name in the Guid column, and all rows share one
            // ForceTime. The lazy sequence is enumerated by AddRangeAsync.
            var installedApplicationLoader =
                snapshot
                    .InstalledApplications
                    .Select(ap => new InstalledApplication
                    {
                        AgentId = snapshot.AgentId,
                        IsRemoved = ap.IsRemoved,
                        Name = ap.Name,   
                        Version = ap.Version,
                        Guid = ap.Name,
                        ForceTime = forceTime
                    });

            // The first snapshot from an unmonitored agent marks it monitored and clears its
            // partner, manager and rights values. Tracked changes are saved with the rows below.
            if (!agent.Monitored)
            {
                agent.Monitored = true;
                agent.UuidPartner = Guid.Empty;
                agent.UuidManager = Guid.Empty;
                agent.Rights = 0;
            }

            agent.IsAgentMobile = snapshot.IsAgentMobile;
            agent.IsUpgradeAvailable = snapshot.IsUpgradeAvailable;

            agent.BatchDate = DateTime.UtcNow;

            // TimeUtc and StandbyStart take the snapshot's own CreatedAt, so they may be null or
            // not in UTC.
            var localUserDevice = new LocalUserDevice
            {
                UserId = snapshot.CurrentUserSid,
                DeviceId = snapshot.AgentId,
                Root = false,
                Deleted = 0,
                TimeUtc = snapshot.CreatedAt,
                UserName = snapshot.CurrentUser,
                Interactive = false,
                Created = 1,
                Updated = 1,
                AgentVersion = snapshot.Version,
                IsRest = false,
                StandbyStart = snapshot.CreatedAt
            };

            // The admin flag is stored as 1 or 0, and StandbyFinish uses the same CreatedAt as
            // StandbyStart above.
            await _applicationContext.DeviceUsers.AddAsync(new DeviceUser
            {
                DeviceId = snapshot.AgentId,
                UserId = snapshot.CurrentUserSid,
                UserName = snapshot.CurrentUser,
                IsLocalUser = true,
                CurrentDeviceAdmin = snapshot.IsAdmin ? 1 : 0,
                StandbyFinish = snapshot.CreatedAt
            });
            await _applicationContext.LocalUserDevices.AddAsync(localUserDevice);
            await _applicationContext.InstalledApplications.AddRangeAsync(installedApplicationLoader);
            // One save commits the agent's field updates, the device user, the current local user
            // and all installed applications together.
            await _applicationContext.SaveChangesAsync();

            // The condition matches the first pass, and isInst is already false when no manager
            // was found.
            if (isInst && licenseData.InstallDate != null)// lic_prod - чтобы данные о локальном лицензированиии записывались только 1 раз
            {
                if (managerUserTask != null)
                {
                    remoteLicensedUserDto = new RemoteLicensedUserDto
                    {
                        DeviceId = agentId,
                        PartnerUserId = partnerUserTask?.Id,
                        ManagerUserId = managerUserTask.Id,
                        Created = installDateTime,
                        Activated = activatedDateTime
                    };
                    if(remoteLicensedUserDto != null)
                        await _applicationContext.RemoteLicensedUsers.AddAsync(remoteLicensedUserDto);
                }
            }
            // The extra save runs only when a license row may have been added.
            if (isInst)
                await _applicationContext.SaveChangesAsync();

            // The raw setting bytes seed the result, and mobile, agent and collective settings are
            // then applied in this order.
            var snapshotResult = new AgentSnapshotResult(settingData);
            snapshotResult.UpdateFromMobileSettings(settingsForMobileDto);
            snapshotResult.UpdateFromAgentSettings(settingsForAgentDto);
            snapshotResult.UpdateFromCollectiveSettings(configurationGroup?.Settings?.SettingAgentData);
            snapshotResult.Settings?.Add(Group.Root, (settingData, default));

            // Entries with empty data are dropped so no GroupPolicy is stored without settings.
            var snapshotResultSettings =
                snapshotResult.Settings.Where(x => x.Value.settingsData.Length > 0).ToDictionary(x => x.Key, x => x.Value);

            // Each remaining entry becomes one GroupPolicy keyed by its group id for this agent.
            // They are committed together by the save that follows.
            foreach (var line in snapshotResultSettings)
            {
                GroupPolicy subSetting = new GroupPolicy();
                subSetting.GroupSId = line.Key;
                subSetting.AgentId = agent.Id;                
                subSetting.SettingsData = line.Value.settingsData;
                subSetting.IsSecuredSetting = line.Value.isSecuredSettings;
                
                _applicationContext.Add(subSetting);                
            }
            await _applicationContext.SaveChangesAsync();            
            
            // The response carries the full result, including entries whose data was empty and so
            // were not stored.
            return Ok(snapshotResult);
        }
    }
}
