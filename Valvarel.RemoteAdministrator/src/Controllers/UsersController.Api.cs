/*
 * Serves the JSON endpoints of the users controller. It lists users for the notification and media
 * permission pickers, scoped by the caller's role and permitted-user rows. It switches a user
 * between active and inactive, writing an audit log and ending the user's sessions. It replaces
 * the caller's stored column layout, provisions a partner account with its group and permission
 * rows, and lists the distinct roles and reseller types in use. Every action works through the
 * controller's shared database context and AutoMapper configuration.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class UsersController : Controller
    {
        /// <summary>
        /// Builds the query in three tiers. The default remote admin sees every user, hidden ones
        /// included. A partner sees only visible users listed in its PermittedUsers rows. Any other
        /// caller sees visible users except the default remote admin.
        /// </summary>
        [HttpGet]
        [Route("adminsForNotificationPermissions")]
        public async Task<IActionResult> GetAdminsForNotificationPermissions()
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, currentUser);
            var filter = (string)Request.Query["filter"];

            IQueryable<NotificationForUserDto> query;
            if (currentUser == null || currentUser.Name != GeneralVariables.DefaultRemoteAdmin)
            {
                // ProjectTo keeps the projection inside the IQueryable, so the later filters, the
                // count and the paging are translated to SQL rather than run in memory.
                query = _context.Users.Where(x => x.IsVisible).ProjectTo<NotificationForUserDto>(_mapper.ConfigurationProvider);
                if (currentUser.Role == UserRole.Partner)
                {
                    // ToList runs this lookup at once, so the Contains below reaches the database
                    // as a fixed list of IDs.
                    var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == currentUser.Id).Select(x => x.PermittedUserId).ToList();
                    query = query.Where(x => permittedUsers.Contains(x.Id));
                }
                else
                {
                    query = query.Where(x => !x.Name.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else
            {
                query = _context.Users.ProjectTo<NotificationForUserDto>(_mapper.ConfigurationProvider);
            }

            // Partners are narrowed to partner rows, while everyone else gets administrators and
            // partners. For example, an administrator caller whose visible users are one
            // Administrator, one Partner and one user of another role receives only the first two.
            var queryFiltered = currentUser.Role == UserRole.Partner ? query.Where(x => x.UserRole == UserRole.Partner) : query.Where(x => x.UserRole == UserRole.Administrator || x.UserRole == UserRole.Partner);
            // The total is counted over the whole filtered query before DataTableQuery applies its
            // own paging, with an identity selector because the rows are already DTOs.
            var total = await queryFiltered.CountAsync();
            
            var result = await DataTableQuery.ExecuteAsync(this, queryFiltered, x => x, total, false);
            
            return Ok(result);
        }

        [HttpGet]
        [Route("usersForMediaPermissions")]
        public async Task<IActionResult> GetUsersForMediaPermissions()
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, currentUser);

            IQueryable<NotificationForUserDto> query;
            if (currentUser == null || currentUser.Name != GeneralVariables.DefaultRemoteAdmin)
            {
                // The bitwise AND keeps only users whose SumOfPageId includes the Notifications
                // flag. A user holding Users and Notifications passes, while one holding only
                // Users gives zero and is dropped.
                query = _context.Users.Where(x => x.IsVisible && ((x.SumOfPageId & PageId.Notifications) != 0)).ProjectTo<NotificationForUserDto>(_mapper.ConfigurationProvider);
                if (currentUser.Role == UserRole.Partner)
                {
                    var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == currentUser.Id).Select(x => x.PermittedUserId).ToList();
                    query = query.Where(x => permittedUsers.Contains(x.Id));
                }
                else
                {
                    query = query.Where(x => !x.Name.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else
            {
                query = _context.Users.Where(x => (x.SumOfPageId & PageId.Notifications) != 0).ProjectTo<NotificationForUserDto>(_mapper.ConfigurationProvider);
            }

            // Unlike the admins list, this query applies no role filter after scoping.
            var total = await query.CountAsync();

            var result = await DataTableQuery.ExecuteAsync(this, query, x => x, total, false);

            return Ok(result);
        }

        [HttpPut]
        [Route("{id}/{isActive}/{daysToReactivate}/changeUserStatus")]
        public async Task<IActionResult> ChangeUserStatus(Guid id, bool isActive, int daysToReactivate)
        {
            // The action type is set from the requested state before the permission check, because
            // that check receives the same audit log.
            var auditLog = new AuditLog
            {
                AuditLogActionType = isActive ? AuditLogActionType.ActiveUser : AuditLogActionType.InactiveUser,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.User
            };
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Users, PageId.Undefined, auditLog);

            var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == id);
            if (user is null)
            {
                // An unknown id is recorded as a Warning before the 404 is returned.
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound();
            }

            // Callers cannot change their own state. The match is by Name, and no audit entry is
            // written on this path.
            if (user.Name == currentUser.Name)
            {
                return BadRequest("CannotChangeState");
            }

            user.IsActive = isActive;
            // Activating clears any scheduled reactivation. Deactivating with 7 days sets
            // ReactivateDate to seven days after now in UTC. Zero or negative days leave the
            // existing ReactivateDate untouched.
            if (isActive)
            {
                user.ReactivateDate = null;
            }
            else if( daysToReactivate > 0)
            {
                user.ReactivateDate = DateTime.UtcNow.AddDays(daysToReactivate);
            }

            user.ModificationTime = DateTime.UtcNow;
            // The new state is saved before the user's sessions are terminated through the hub.
            await _context.SaveChangesAsync();
            await SessionHelper.TerminateUserSessionsAsync(user.Id, _hub);

            // Success is logged with the affected user's name as the details.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = user.Name;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok();
        }

        /// <summary>
        /// Replaces whatever column settings the caller has stored with exactly one new row built
        /// from the body.
        /// </summary>
        [HttpPut("userColumn")]
        public async Task<IActionResult> SaveUserColumn([FromBody] UserColumnInfoDto userColumnInfoDto)
        {
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };
            var userAccount = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                // Invalid input is handed to the input-control helper together with the caller's
                // account, and its result is returned.
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, userAccount);
            }

            // The old rows are read untracked, then marked deleted by RemoveRange. The deletion is
            // committed on its own before the new row is added and saved.
            var userColumnInfos = _context.UserColumnInfos.AsNoTracking().Where(x => x.UserId == userAccount.Id);
            _context.UserColumnInfos.RemoveRange(userColumnInfos);
            await _context.SaveChangesAsync();
            var userColumnInfo = _mapper.Map<UserColumnInfo>(userColumnInfoDto);
            userColumnInfo.UserId = userAccount.Id;
            await _context.UserColumnInfos.AddAsync(userColumnInfo);
            await _context.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Provisions a partner account from the body. The rows are created only when no user
        /// already has the given email as Name.
        /// </summary>
        [Authorize("ApiAuth")]
        [HttpPost]
        [Route("createResellerAccount")]
        public async Task<IActionResult> CreateResellerAccount([FromBody] ResellerCloudCmraDto resellerCloudCmraDto)
        {
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog);
            }

            // Email is required because it becomes the new user's login Name.
            if (resellerCloudCmraDto == null || string.IsNullOrEmpty(resellerCloudCmraDto.Email))
            {
                return BadRequest();
            }

            var user = await _context.Users.FirstOrDefaultAsync(x => x.Name == resellerCloudCmraDto.Email);
            if(user != null)
            {
                // An existing account yields Ok with no changes, so repeating the same request
                // creates nothing new.
                return Ok();
            }

            Guid? parentGroupId = null;
            // A supplied parent reseller must exist and own a group whose ResellerType is not
            // Undefined. Otherwise the request is rejected, and when it succeeds that group
            // becomes the parent of the new group.
            if(resellerCloudCmraDto.ParentResellerId is not null)
            {
                var parentUser = await _context.Users.FirstOrDefaultAsync(x => x.Id == resellerCloudCmraDto.ParentResellerId);
                if(parentUser is null)
                {
                    return BadRequest();
                }

                var parentGroup = await _context.Groups.FirstOrDefaultAsync(x => x.UserId == parentUser.Id && x.ResellerType != ResellerType.Undefined);
                if(parentGroup is null)
                {
                    return BadRequest();
                }

                parentGroupId = parentGroup.Id;
            }

            // The group is owned by the DTO's Id, which is also used as the new user's Id, linking
            // the two rows.
            var group = new Group
            {
                Id = Guid.NewGuid(),
                Name = resellerCloudCmraDto.CompanyName,
                Type = GroupType.Normal,
                ParentId = parentGroupId,
                UserId = resellerCloudCmraDto.Id,
                ResellerType = resellerCloudCmraDto.ResellerType
            };
            // The account is created active, verified, visible and login-enabled as a Partner. It
            // gets PartnerFull for both page access and write permission.
            user = new User
            {
                Id = resellerCloudCmraDto.Id,
                Email = resellerCloudCmraDto.Email,
                CompanyName = resellerCloudCmraDto.CompanyName,
                Name = resellerCloudCmraDto.Email,
                FullName = resellerCloudCmraDto.Name,
                Password = resellerCloudCmraDto.Password,
                ParentUserId = resellerCloudCmraDto.ParentResellerId,
                Culture = Language.English.GetCulture(),
                IsActive = true,
                IsLoginEnable = true,
                IsSingleSession = true,
                IsDeleted = false,
                IsVisible = true,
                Is2FAEnabled = false,
                IsVerified = true,
                SumOfPageId = PageId.PartnerFull,
                WritePermissionId = PageId.PartnerFull,
                Role = UserRole.Partner,
                WidgetType = GeneralVariables.DefaultWidget,
                ResellerType = resellerCloudCmraDto.ResellerType,
                ThemeMode = ThemeMode.Light,
                ExpireTime = ExpiredTimeFlag.ThirtyMinute
            };
            // Grants the new user access to its own group.
            var permittedGroup = new PermittedGroup
            {
                Id = Guid.NewGuid(),
                GroupId = group.Id,
                UserId = user.Id
            };
            // Lists the user as permitted to itself, so the partner branch of the listing
            // endpoints includes the partner's own row.
            var permittedUser = new PermittedUsers
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                PermittedUserId = user.Id
            };

            _context.Groups.Add(group);
            _context.Users.Add(user);
            _context.PermittedGroups.Add(permittedGroup);
            _context.PermittedUsers.Add(permittedUser);

            // All four rows are written in one SaveChanges. The group-hierarchy processing and
            // partner settings run afterwards, once the rows exist.
            _context.SaveChanges();
            UserHelper.ProcessGroupsUpwards(_context, group);
            SettingsHelper.AddSettingsForPartnerUserData(_context, user);

            return Ok();
        }

        /// <summary>
        /// Returns each role that occurs among stored users once.
        /// </summary>
        [HttpGet("getRoles")]
        public async Task<IActionResult> GetRoles()
        {
            var result = _context.Users.Select(x => x.Role).Distinct().ToList();
            return Ok(result);
        }

        /// <summary>
        /// Returns each reseller type that occurs among partner users once.
        /// </summary>
        [HttpGet("getResellerTypes")]
        public async Task<IActionResult> GetResellerTypes()
        {
            var result = _context.Users.Where(x => x.Role == UserRole.Partner).Select(x => x.ResellerType).Distinct().ToList();
            return Ok(result);
        }
    }
}
