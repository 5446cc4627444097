/*
 * Serves the web API for four lists of excluded items: extensions, paths, Windows processes and
 * Linux processes. All four live in the single ExcludePathAndExtensions table and are told apart
 * by the ExcludeType string, which holds an ExcludedItemType name. The four GET actions share one
 * pattern: load the type's rows with their device, group and creator links, narrow them by the
 * caller's admin flags, permitted groups or partner scope, then page them as ExcludedItemDto
 * through DataTableQuery. Post, Put, Delete and DeleteAll change rows and their device and group
 * link tables, and GetAuditLogDomain and GetPageId map the type name to the audit domain and page
 * used for logging and permission checks. Export writes selected names as prefixed lines to a text
 * file that DownloadExportedFile serves, and Import reads that same prefixed format back through
 * AddItemsAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user. Routes sit under api/ExcludedItems, are left out
    /// of API description output and share the "default" rate-limiting policy.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ExcludedItemsController : Controller
    {
        /// <summary>
        /// Request-scoped database context used for every read and write; changes queued on it
        /// reach the database only at the SaveChangesAsync calls below.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// AutoMapper configuration whose ConfigurationProvider lets ProjectTo turn entity queries
        /// into ExcludedItemDto queries before they run.
        /// </summary>
        private readonly AutoMapper.IMapper _mapper;
        /// <summary>
        /// Builds the response for requests whose model binding failed; GetSelectedDevices and
        /// GetSelectedGroups return its result directly.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        /// <summary>
        /// All three dependencies come from dependency injection and are stored as given.
        /// </summary>
        public ExcludedItemsController(ValvarelDbContext context, AutoMapper.IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }


        /// <summary>
        /// Returns the extension exclusions the caller may see, in DataTableQuery form. The query
        /// string must carry isDialog, and also isJustAddedItems when isDialog is true, as text
        /// bool.Parse accepts.
        /// </summary>
        [HttpGet("extensions")]
        public async Task<IActionResult> GetExtensions()
        {
            // The user is resolved first because every later filter reads its id, name, role,
            // culture or permitted groups.
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Runs the permission check for the extensions page before any item data is read.
            UserHelper.CheckUserPermission(_context, user, default, PageId.ExcludedExtensions);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            // A non-empty Message from the admin check ends the request with that text as a 400.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Base query: extension rows only, with device, group and creator links loaded and no
            // change tracking. Every filter below is appended to this query, and nothing runs
            // until DataTableQuery or GetIsDialogValues enumerates it.
            var extensionList = _context.ExcludePathAndExtensions
                .Include(x => x.ListedDevices)
                .Include(x => x.ListedGroups)
                .Include(x => x.CreatedByUser)
                .AsNoTracking().Where(x => x.ExcludeType == nameof(ExcludedItemType.ExcludedExtensions)).AsQueryable();

            // Full admin rights need both flags; an admin who is not also permitted is filtered
            // like a regular user below.
            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;

            // Ids of every group whose type is not Normal. Items listed to such a group pass the
            // group filters below whatever the caller's own groups are. ToList runs this query
            // now, so later filters receive a fixed list of ids.
            List<Guid> dynamicGroupIds = _context.Groups.Where(x =>
                    x.Type != GroupType.Normal)
                .Select(x => x.Id)
                .ToList();

            // Stay empty unless the non-admin branch below fills them.
            var groupIds = new List<Guid>();
            var deviceIds = new List<Guid>();

            // Defaults that hold until the lookups below replace them; an empty user-id list sends
            // the caller down the normal-scope branch.
            var partnerPermittedUserIds = new List<Guid?>();
            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Any exception from these two lookups, including a failed cast when they do not
                // return List instances, becomes a 400 carrying the exception message.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }

            // No partner-permitted user ids means normal scope rather than partner scope.
            if (partnerPermittedUserIds is null ||
                !partnerPermittedUserIds.Any())
            {
                // Admins, and users without any permitted group, skip this narrowing and see every
                // item of the type, subject only to the default-admin filter further down.
                if (!isAdmin && user.PermittedGroups.Count != 0)
                {
                    // Deferred query of device ids that ExpressionHelper selects for the user's
                    // permitted groups and culture; it runs as a subquery inside the next
                    // statement.
                    var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);

                    groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    // A device counts as reachable if the user owns it, its GroupId is one of the
                    // permitted groups, or the helper query above selected it.
                    deviceIds = await _context.Devices.Where(x => x.UserId == user.Id || x.GroupId != null && groupIds.Contains(x.GroupId.Value) || devices.Contains(x.Id)).Select(x => x.Id).ToListAsync();
                    if (groupIds.Any() || deviceIds.Any())
                    {
                        // An item stays visible if it is listed to one of the user's groups or
                        // reachable devices, if it is listed to no device and no group at all, or
                        // if any of its groups is dynamic. Example: an item listed only to device
                        // D shows when D is in deviceIds and is hidden otherwise.
                        extensionList = extensionList.Where(x =>
                            x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) ||
                            x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)) ||
                            (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0) ||
                            x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                            ;
                    }
                    else if (user.Role == UserRole.Partner)
                    {
                        // Partner fallback: keeps only items created by users named in this
                        // partner's PermittedUsers rows.
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        extensionList = extensionList.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        // Last fallback: keeps only items the caller created.
                        extensionList = extensionList.Where(x => x.CreatedByUserId == user.Id);
                    }
                }
                // String.Equals is ordinal and case-sensitive here, so only an exact match of the
                // name counts as the default remote admin account.
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    // Items with no creator are kept; items whose creator is the default remote
                    // admin account are dropped for everyone else.
                    extensionList = extensionList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
                }
            }
            else
            {
                // Partner scope: an item is kept if a permitted user created it, if it lists no
                // groups, or if one of its groups is partner-permitted or dynamic. Device links
                // play no part in this branch.
                extensionList = extensionList.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId) || x.ListedGroups.Count == 0 ||
                                                         x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId)) ||
                                                         x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId))
                                                         );
                // Unlike the normal branch, the default remote admin's items are dropped here
                // whatever the caller's own name is.
                extensionList = extensionList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
            }
            // A missing isDialog value reads as an empty string, which bool.Parse rejects with a
            // FormatException; "true" and "False" both parse, since case is ignored.
            bool isDialog = bool.Parse(Request.Query["isDialog"].ToString());
            if (isDialog)
            {
                bool isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());
                if (isJustAddedItems)
                {
                    // Just-added mode limits the dialog list to rows the caller created.
                    extensionList = extensionList.Where(x => x.CreatedByUserId == user.Id);
                }

                // Runs the query and keeps one row per ExcludeName, so the dialog lists each name
                // once.
                extensionList = GetIsDialogValues(extensionList);

                // The dialog list may now be an in-memory sequence, and it is paged with the
                // synchronous Execute.
                var resultFromDialog = DataTableQuery.Execute(this, extensionList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x);
                return Ok(resultFromDialog);
            }

            // Main table path: the filtered database query is projected to ExcludedItemDto and
            // paged asynchronously.
            var result = await DataTableQuery.ExecuteAsync(this, extensionList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x, false);
            return Ok(result);
        }

        /// <summary>
        /// Path exclusions, filtered by the same visibility rules as GetExtensions and checked
        /// against the paths page.
        /// </summary>
        [HttpGet("paths")]
        public async Task<IActionResult> GetPaths()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, default, PageId.ExcludedPaths);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Same admin rule as GetExtensions: IsAdmin and IsPermitted must both be set.
            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;

            List<Guid> dynamicGroupIds = _context.Groups.Where(x =>
                    x.Type != GroupType.Normal)
                .Select(x => x.Id)
                .ToList();

            var groupIds = new List<Guid>();
            var deviceIds = new List<Guid>();

            // The base query is built after dynamicGroupIds here, but it runs only on enumeration,
            // so this order changes nothing.
            var pathList = _context.ExcludePathAndExtensions
                .Include(x => x.ListedDevices)
                .Include(x => x.ListedGroups)
                .Include(x => x.CreatedByUser)
                .AsNoTracking().Where(x => x.ExcludeType == nameof(ExcludedItemType.ExcludedPaths)).AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();
            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Failures in either lookup or in the casts become a 400 with the exception text.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }

            // Empty or absent partner ids select the normal-scope rules.
            if (partnerPermittedUserIds is null || !partnerPermittedUserIds.Any())
            {
                // Only non-admins with at least one permitted group get narrowed by groups and
                // devices.
                if (!isAdmin && user.PermittedGroups.Count != 0)
                {
                    var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);

                    groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    // Reachable devices are those the user owns, those in a permitted group, and
                    // those the helper expression above picked.
                    deviceIds = await _context.Devices.Where(x => x.UserId == user.Id || x.GroupId != null && groupIds.Contains(x.GroupId.Value) || devices.Contains(x.Id)).Select(x => x.Id).ToListAsync();
                    if (groupIds.Any() || deviceIds.Any())
                    {
                        // Paths are visible when listed to a permitted group, a reachable device
                        // or a dynamic group, or when they list no device and no group.
                        pathList = pathList.Where(x =>
                            x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) ||
                            x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)) ||
                            (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0) ||
                                                                x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                            ;
                    }
                    else if (user.Role == UserRole.Partner)
                    {
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        pathList = pathList.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        pathList = pathList.Where(x => x.CreatedByUserId == user.Id);
                    }
                }
                // Anyone other than the default remote admin account loses sight of that account's
                // paths.
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    pathList = pathList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
                }
            }
            else
            {
                // Partner scope for paths: a permitted creator, no listed groups, a
                // partner-permitted group or a dynamic group keeps the row.
                pathList = pathList.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId) || x.ListedGroups.Count == 0 ||
                                               x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId))
                                               || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId))
                                               );
                pathList = pathList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
            }
            // The dialog and just-added flags follow the same parsing rules as in GetExtensions.
            bool isDialog = bool.Parse(Request.Query["isDialog"].ToString());

            if (isDialog)
            {
                bool isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());
                if (isJustAddedItems)
                {
                    pathList = pathList.Where(x => x.CreatedByUserId == user.Id);
                }

                // Collapses rows with the same ExcludeName for the dialog.
                pathList = GetIsDialogValues(pathList);

                var resultFromDialog = DataTableQuery.Execute(this, pathList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x);
                return Ok(resultFromDialog);
            }

            // Non-dialog requests page the database query directly.
            var result = await DataTableQuery.ExecuteAsync(this, pathList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x, false);
            return Ok(result);
        }

        /// <summary>
        /// Windows process exclusions under the same visibility rules, checked against the Windows
        /// processes page.
        /// </summary>
        [HttpGet("windowsProcesses")]
        public async Task<IActionResult> GetWindowsProcesses()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, default, PageId.ExcludedWindowsProcesses);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;

            List<Guid> dynamicGroupIds = _context.Groups.Where(x =>
                    x.Type != GroupType.Normal)
                .Select(x => x.Id)
                .ToList();

            var groupIds = new List<Guid>();
            var deviceIds = new List<Guid>();

            // Windows process rows only, with links and creator included and no tracking.
            var windowsProcessList = _context.ExcludePathAndExtensions
                .Include(x => x.ListedDevices)
                .Include(x => x.ListedGroups)
                .Include(x => x.CreatedByUser)
                .AsNoTracking().Where(x => x.ExcludeType == nameof(ExcludedItemType.ExcludedWindowsProcesses)).AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();
            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Partner lookups; an exception here returns its message as a 400.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }

            if (partnerPermittedUserIds is null ||
                !partnerPermittedUserIds.Any())
            {
                // Narrowing applies only to non-admins who have permitted groups.
                if (!isAdmin && user.PermittedGroups.Count != 0)
                {
                    var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);

                    groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    // Collects device ids the user owns, that sit in a permitted group, or that
                    // the helper expression matched.
                    deviceIds = await _context.Devices.Where(x => x.UserId == user.Id || x.GroupId != null && groupIds.Contains(x.GroupId.Value) || devices.Contains(x.Id)).Select(x => x.Id).ToListAsync();

                    if (groupIds.Any() || deviceIds.Any())
                    {
                        // Keeps processes listed to a permitted group, a reachable device or a
                        // dynamic group, plus those listed to nothing.
                        windowsProcessList = windowsProcessList.Where(x =>
                            x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) ||
                            x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)) ||
                            (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0) ||
                                                x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                            ;
                    }
                    else if (user.Role == UserRole.Partner)
                    {
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        windowsProcessList = windowsProcessList.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        windowsProcessList = windowsProcessList.Where(x => x.CreatedByUserId == user.Id);
                    }
                }
                // Hides processes created by the default remote admin unless that account is the
                // caller.
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    windowsProcessList = windowsProcessList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
                }
            }
            else
            {
                // Partner scope keeps processes with a permitted creator, no listed groups, or a
                // partner-permitted or dynamic group.
                windowsProcessList = windowsProcessList.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId) || x.ListedGroups.Count == 0 ||
                                                                   x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId))
                                                                   || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId))
                                                                   );
                windowsProcessList = windowsProcessList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
            }
            // isDialog and isJustAddedItems must be present and parse as booleans.
            bool isDialog = bool.Parse(Request.Query["isDialog"].ToString());
            if (isDialog)
            {
                bool isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());
                if (isJustAddedItems)
                {
                    windowsProcessList = windowsProcessList.Where(x => x.CreatedByUserId == user.Id);
                }

                // Dialog rows are reduced to one per ExcludeName.
                windowsProcessList = GetIsDialogValues(windowsProcessList);

                var resultFromDialog = DataTableQuery.Execute(this, windowsProcessList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x);
                return Ok(resultFromDialog);
            }

            var result = await DataTableQuery.ExecuteAsync(this, windowsProcessList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x, false);
            return Ok(result);
        }

        /// <summary>
        /// Linux process exclusions under the same visibility rules, checked against the Linux
        /// processes page.
        /// </summary>
        [HttpGet("linuxProcesses")]
        public async Task<IActionResult> GetLinuxProcesses()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, default, PageId.ExcludedLinuxProcesses);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;

            List<Guid> dynamicGroupIds = _context.Groups.Where(x =>
                    x.Type != GroupType.Normal)
                .Select(x => x.Id)
                .ToList();

            var groupIds = new List<Guid>();
            var deviceIds = new List<Guid>();

            // Linux process rows only, with links and creator included and no tracking.
            var linuxProcessList = _context.ExcludePathAndExtensions
                .Include(x => x.ListedDevices)
                .Include(x => x.ListedGroups)
                .Include(x => x.CreatedByUser)
                .AsNoTracking().Where(x => x.ExcludeType == nameof(ExcludedItemType.ExcludedLinuxProcesses)).AsQueryable();
            var partnerPermittedUserIds = new List<Guid?>();
            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Partner lookups; an exception here returns its message as a 400.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }

            if (partnerPermittedUserIds is null ||
                !partnerPermittedUserIds.Any())
            {
                // Narrowing applies only to non-admins who have permitted groups.
                if (!isAdmin && user.PermittedGroups.Count != 0)
                {
                    var devices = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);

                    groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    // Reachable devices: owned by the user, in a permitted group, or matched by
                    // the helper expression.
                    deviceIds = await _context.Devices.Where(x => x.UserId == user.Id || x.GroupId != null && groupIds.Contains(x.GroupId.Value) || devices.Contains(x.Id)).Select(x => x.Id).ToListAsync();
                    if (groupIds.Any() || deviceIds.Any())
                    {
                        // Keeps processes listed to a permitted group, a reachable device or a
                        // dynamic group, plus those listed to nothing.
                        linuxProcessList = linuxProcessList.Where(x =>
                            x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) ||
                            x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)) ||
                            (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0) || 
                                                      x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                            ;
                    }
                    else if (user.Role == UserRole.Partner)
                    {
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        linuxProcessList = linuxProcessList.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        linuxProcessList = linuxProcessList.Where(x => x.CreatedByUserId == user.Id);
                    }
                }
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    linuxProcessList = linuxProcessList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
                }
            }
            else
            {
                // Partner scope keeps processes with a permitted creator, no listed groups, or a
                // partner-permitted or dynamic group.
                linuxProcessList = linuxProcessList.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId) || x.ListedGroups.Count == 0 ||
                                                               x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId))
                                                               || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId))
                                                               );
                // Items made by the default remote admin account are excluded in partner scope.
                linuxProcessList = linuxProcessList.Where(x => x.CreatedByUser == null || (x.CreatedByUser != null && !x.CreatedByUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin)));
            }
            // isDialog and isJustAddedItems must be present and parse as booleans.
            bool isDialog = bool.Parse(Request.Query["isDialog"].ToString());
            if (isDialog)
            {
                bool isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());
                if (isJustAddedItems)
                {
                    linuxProcessList = linuxProcessList.Where(x => x.CreatedByUserId == user.Id);
                }

                // Dialog rows are reduced to one per ExcludeName.
                linuxProcessList = GetIsDialogValues(linuxProcessList);

                var resultFromDialog = DataTableQuery.Execute(this, linuxProcessList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x);
                return Ok(resultFromDialog);
            }

            // The table view pages the filtered database query asynchronously.
            var result = await DataTableQuery.ExecuteAsync(this, linuxProcessList.ProjectTo<ExcludedItemDto>(_mapper.ConfigurationProvider), x => x, false);
            return Ok(result);
        }

        /// <summary>
        /// Used by the four GET actions to deduplicate dialog lists by name. Example: rows named
        /// .log, .tmp and .log in that order give two rows, the first .log and the .tmp.
        /// </summary>
        public IQueryable<ExcludePathAndExtension> GetIsDialogValues(IQueryable<ExcludePathAndExtension> excludedItems)
        {
            var distinctWithDefaultAutomations = new List<ExcludePathAndExtension>();
            // Enumerating the query executes it against the database and walks every row that
            // passed the filters.
            foreach (var item in excludedItems)
            {
                // Each check rebuilds the names kept so far and scans them, so the first row with
                // a given name wins.
                if (!distinctWithDefaultAutomations.Select(x => x.ExcludeName).Contains(item.ExcludeName))
                {
                    distinctWithDefaultAutomations.Add(item);
                }
            }
            // When nothing was kept, the original query is returned unchanged, so an empty result
            // still flows through DataTableQuery; otherwise an in-memory IQueryable replaces it.
            if (distinctWithDefaultAutomations.Any())
            {
                excludedItems = distinctWithDefaultAutomations.AsQueryable();
            }

            return excludedItems;
        }

        /// <summary>
        /// Returns the device ids linked to one item. The body supplies the item id and its type
        /// name.
        /// </summary>
        [HttpPost("getSelectedDevices")]
        public async Task<IActionResult> GetSelectedDevices([FromBody] ExcludedNameAndType excludeInfo)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Only the caller's address is set, because this entry is used only when model
            // validation fails.
            var auditLog = new AuditLog() { HostAddress = this.GetRemoteIpAddressInt() };

            if (!ModelState.IsValid)
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

            // The type name picks the page for the permission check; unknown names map to the
            // default PageId.
            var pageId = GetPageId(excludeInfo.ExcludeType);
            UserHelper.CheckUserPermission(_context, user, default, pageId);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;
            // Non-admins match only items they created. With no match, FirstOrDefaultAsync gives
            // the default Guid, and the link lookup below runs with that value instead of the
            // requested id.
            var excludePathAndExtension = await _context.ExcludePathAndExtensions.Where(x => x.Id == excludeInfo.Id && (isAdmin || x.CreatedByUserId == user.Id)).Select(x => x.Id).FirstOrDefaultAsync();
            // Device ids come from the device link table for the matched item.
            var values = await _context.DeviceExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludePathAndExtension).Select(x => x.DeviceId).ToListAsync();

            return Ok(values);
        }

        /// <summary>
        /// Group counterpart of GetSelectedDevices, with the same validation, permission and
        /// ownership rules.
        /// </summary>
        [HttpPost("getSelectedGroups")]
        public async Task<IActionResult> GetSelectedGroups([FromBody] ExcludedNameAndType excludeInfo)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            var auditLog = new AuditLog() { HostAddress = this.GetRemoteIpAddressInt() };

            if (!ModelState.IsValid)
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

            var pageId = GetPageId(excludeInfo.ExcludeType);
            UserHelper.CheckUserPermission(_context, user, default, pageId);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;
            // Item lookup limited to admins or the creator, exactly as for devices.
            var excludePathAndExtension = await _context.ExcludePathAndExtensions.Where(x => x.Id == excludeInfo.Id && (isAdmin || x.CreatedByUserId == user.Id)).Select(x => x.Id).FirstOrDefaultAsync();
            // Group ids come from the group link table for the matched item.
            var values = await _context.GroupExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludePathAndExtension).Select(x => x.GroupId).ToListAsync();

            return Ok(values);
        }

        /// <summary>
        /// Creates one row for each pipe-separated name in a JSON ExcludedInfo carried in
        /// entry.Value, with entry.Key naming the type. Every rejection writes a Warning audit
        /// entry before returning.
        /// </summary>
        [SuppressMessage("Usage", "PH_S004:Use With Selected Devices")]
        [SuppressMessage("Usage", "PH_S005:Use With Selected Groups")]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] ExcludedItemEntryDto entry)
        {
            // The audit entry is built before any validation so that failures are logged too; a
            // null body or key leaves the domain Undefined.
            AuditLog auditLog = new()
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = entry?.Key != null ? GetAuditLogDomain(entry.Key) : AuditLogDomain.Undefined
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            // Null body or empty value is refused.
            if (entry is null || string.IsNullOrEmpty(entry.Value))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }
            // Whitespace-only values pass the first check, so the value is trimmed and tested
            // again.
            entry.Value = entry.Value.Trim();
            if (string.IsNullOrEmpty(entry.Value))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            // An admin-check message is logged and returned as a 400.
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Only the four known type names are accepted; any other key would map to default page
            // and domain values.
            if (entry?.Key != "ExcludedPaths" && entry?.Key != "ExcludedExtensions" && entry?.Key != "ExcludedWindowsProcesses" && entry?.Key != "ExcludedLinuxProcesses")
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var firstPageId = GetPageId(entry.Key);

            // Permission check for the type's page, given the audit entry.
            UserHelper.CheckUserPermission(_context, user, firstPageId, auditLog: auditLog);

            // entry.Value must be JSON for ExcludedInfo. Json.NET throws on malformed text, and
            // this action does not catch that exception.
            var excludeHelper = JsonConvert.DeserializeObject<ExcludedInfo>(entry?.Value);
            // Both the selected devices and the selected groups go through the permitted-group
            // check.
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, excludeHelper?.SelectedDevices);
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, excludeHelper?.SelectedGroups);

            // A caller with neither admin flag who chose no group and no device gets all of their
            // permitted groups as the target. SelectedGroups and SelectedDevices must be non-null
            // for the Any calls.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted && !excludeHelper.SelectedGroups.Any() && !excludeHelper.SelectedDevices.Any())
            {
                excludeHelper.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }

            // The trimmed name is split on '|' and each piece becomes its own item. Pieces keep
            // their inner spaces, so ".log | .tmp" yields ".log " and " .tmp".
            var excludedValues = excludeHelper.ExcludeName.Trim().Split('|');
            foreach (var value in excludedValues)
            {
                // Every value is added with the same ExcludedInfo, so all of them share one device
                // and group selection.
                await SettingsHelper.AddExcludePathAndExtension(_context, entry.Key, value, excludeHelper);
            }

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // The audit detail lists every value, separated by commas.
            auditLog.Details = string.Join(", ", excludedValues);
            await _context.CreateAuditLogAsync(auditLog, user);
            // One save commits all rows queued by the helper calls.
            await _context.SaveChangesAsync();
            return Ok(true);
        }

        /// <summary>
        /// Replaces an existing item's name and its device and group links from a JSON ExcludedInfo
        /// in entry.Value.
        /// </summary>
        [SuppressMessage("Usage", "PH_S004:Use With Selected Devices")]
        [SuppressMessage("Usage", "PH_S005:Use With Selected Groups")]
        [HttpPut]
        public async Task<IActionResult> Put([FromBody] ExcludedItemEntryDto entry)
        {
            // Built first so that every rejection below is logged as an Update with the key's
            // domain.
            AuditLog auditLog = new()
            {
                AuditLogActionType = AuditLogActionType.Update,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = entry?.Key != null ? GetAuditLogDomain(entry.Key) : AuditLogDomain.Undefined
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (entry is null || string.IsNullOrEmpty(entry.Value))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }
            // Trimming catches values made only of whitespace.
            entry.Value = entry.Value.Trim();
            if (string.IsNullOrEmpty(entry.Value))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Here the page permission check runs before the key is validated, the reverse of the
            // order in Post.
            var pageId = GetPageId(entry.Key);

            UserHelper.CheckUserPermission(_context, user, pageId, auditLog: auditLog);

            // Only the four known type names are accepted.
            if (entry?.Key != "ExcludedPaths" && entry?.Key != "ExcludedExtensions" && entry?.Key != "ExcludedWindowsProcesses" && entry?.Key != "ExcludedLinuxProcesses")
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;
            // Non-admins can update only items they created; anything else is reported as 404.
            var excludedItem = await _context.ExcludePathAndExtensions.FirstOrDefaultAsync(x => x.Id == entry.Id && (isAdmin || x.CreatedByUserId == user.Id));

            if (excludedItem is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // The same JSON payload format as Post; the device and group selections are checked
            // next.
            var excludeHelper = JsonConvert.DeserializeObject<ExcludedInfo>(entry?.Value);
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, excludeHelper?.SelectedDevices);
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, excludeHelper?.SelectedGroups);

            // Same default-to-permitted-groups rule as Post, with a null check on the deserialized
            // object.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted && excludeHelper is not null && !excludeHelper.SelectedGroups.Any() && !excludeHelper.SelectedDevices.Any())
            {
                excludeHelper.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }

            // When excludeHelper is not null, a count is never negative, so the item's IsDisabled
            // flag is cleared on every such update. The query returns the instance already tracked
            // as excludedItem, so the change lands on that same entity.
            if (excludeHelper?.SelectedDevices.Count() >= 0 || excludeHelper?.SelectedGroups.Count() >= 0)
            {
                _context.ExcludePathAndExtensions.FirstOrDefault(x => x.Id == excludedItem.Id).IsDisabled = false;
            }

            // The stored name becomes the full submitted name, pipes included, before the helper
            // calls below run.
            excludedItem.ExcludeName = excludeHelper.ExcludeName;

            // All current device and group links for the item are queued for removal, so the new
            // selection fully replaces the old one.
            var checkDeviceIds = _context.DeviceExcludedItemList;
            var deviceEntriesList = await _context.DeviceExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludedItem.Id).ToListAsync();
            checkDeviceIds.RemoveRange(deviceEntriesList);
            var checkGroupIds = _context.GroupExcludedItemList;
            var groupEntriesList = await _context.GroupExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludedItem.Id).ToListAsync();
            checkGroupIds.RemoveRange(groupEntriesList);

            // The link removals are committed before any new links are added.
            await _context.SaveChangesAsync();

            // Split on '|' without the trim Post applies; each piece is passed together with the
            // existing item's id.
            var excludedValues = excludeHelper.ExcludeName.Split("|");
            foreach (var value in excludedValues)
            {
                await SettingsHelper.AddExcludePathAndExtension(_context, entry.Key, value, excludeHelper, excludedItem.Id);
            }

            // Commits whatever the helper queued.
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // The audit detail records the new full name.
            auditLog.Details = excludedItem.ExcludeName;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Deletes one item and its links; id and type come from the route.
        /// </summary>
        [HttpDelete("{id}/{itemType}")]
        public async Task<IActionResult> Delete(Guid id, ExcludedItemType itemType)
        {
            // The domain comes from the route type at first, so failures logged before the item is
            // found still carry a domain. It is replaced later with the stored item's type.
            AuditLog auditLog = new()
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = GetAuditLogDomain(itemType.ToString()),
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, user);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                // An admin-check message here is logged at Error severity, unlike the Warning the
                // other actions use.
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }
            bool isAdmin = checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted;

            ExcludePathAndExtension excludedItem;
            // Non-admins can delete only their own items; a missing or foreign item returns 400.
            if (!isAdmin)
            {
                excludedItem = await _context.ExcludePathAndExtensions.FirstOrDefaultAsync(x => x.Id == id && x.CreatedByUserId == user.Id);
            }
            else
            {
                excludedItem = await _context.ExcludePathAndExtensions.FirstOrDefaultAsync(x => x.Id == id);
            }
            if (excludedItem is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            // The page comes from the stored ExcludeType, not the route's itemType, so the check
            // matches the row actually removed.
            var pageId = GetPageId(excludedItem.ExcludeType); 

            UserHelper.CheckUserPermission(_context, user, pageId, auditLog: auditLog);

            // Device and group link rows are removed with the item and committed in a single
            // SaveChangesAsync.
            var checkDeviceIds = _context.DeviceExcludedItemList;
            var deviceEntriesList = await _context.DeviceExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludedItem.Id).ToListAsync();
            checkDeviceIds.RemoveRange(deviceEntriesList);
            var checkGroupIds = _context.GroupExcludedItemList;
            var groupEntriesList = await _context.GroupExcludedItemList.Where(x => x.ExcludePathAndExtensionId == excludedItem.Id).ToListAsync();
            checkGroupIds.RemoveRange(groupEntriesList);
            _context.ExcludePathAndExtensions.Remove(excludedItem);
            await _context.SaveChangesAsync();

            // The log records the stored item's type and name.
            auditLog.AuditLogDomain = GetAuditLogDomain(excludedItem.ExcludeType);
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = excludedItem.ExcludeName;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
        /// <summary>
        /// Deletes every item of one type within the caller's scope, together with their links.
        /// </summary>
        [HttpDelete("deleteAll/{itemType}/{isJustAddedItems}")]
        public async Task<IActionResult> DeleteAll(ExcludedItemType itemType, bool isJustAddedItems)
        {
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.DeleteAll,
                HostAddress = this.GetRemoteIpAddressInt()
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            var culture = user.Culture;
            var deleteItemType = itemType.ToString();

            // Domain and page both come from the route's type name.
            auditLog.AuditLogDomain = GetAuditLogDomain(deleteItemType);
            var pageId = GetPageId(itemType.ToString());            

            UserHelper.CheckUserPermission(_context, user, pageId, auditLog: auditLog);

            List<ExcludePathAndExtension> excludedItemList = new();
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest(checkUserAdminResponse.Message);
            }
            // Non-admins, and admins asking for just-added items, delete only rows of this type
            // that they created; other admins delete every row of this type. Only IsAdmin is read
            // here, and & gives the same result as && for these bools.
            if (!checkUserAdminResponse.IsAdmin || (checkUserAdminResponse.IsAdmin & isJustAddedItems))
            {
                excludedItemList = await _context.ExcludePathAndExtensions.Where(x => x.CreatedByUserId == user.Id && x.ExcludeType == deleteItemType).ToListAsync();
            }
            else
            {
                excludedItemList = await _context.ExcludePathAndExtensions.Where(x => x.ExcludeType == deleteItemType).ToListAsync();
            }

            var entryList = new List<ExcludePathAndExtension>();
            var deviceEntriesList = new List<DeviceExcludedItemEntry>();

            var groupEntriesList = new List<GroupExcludedItemEntry>();
            // The links for each item are looked up one item at a time: Any runs one query and
            // AddRange enumerates the same query again.
            foreach (var entry in excludedItemList)
            {
                var value = _context.DeviceExcludedItemList.Where(x => x.ExcludePathAndExtensionId == entry.Id);

                if (value.Any())
                {
                    deviceEntriesList.AddRange(value);
                }
                var groupValue = _context.GroupExcludedItemList.Where(x => x.ExcludePathAndExtensionId == entry.Id);

                if (groupValue.Any())
                {
                    groupEntriesList.AddRange(groupValue);
                }

                // Every matched item is queued, whether or not it has links.
                entryList.Add(entry);
            }
            // Device links, then group links, then items are removed, each with its own save, so
            // every commit removes dependents before the rows they point to.
            _context.DeviceExcludedItemList.RemoveRange(deviceEntriesList);
            await _context.SaveChangesAsync();

            _context.GroupExcludedItemList.RemoveRange(groupEntriesList);
            await _context.SaveChangesAsync();

            _context.ExcludePathAndExtensions.RemoveRange(entryList);
            await _context.SaveChangesAsync();

            // No Details are set, so the entry records only the type and outcome.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
        /// <summary>
        /// Writes the names of selected items as prefixed lines to a text file under the app-data
        /// exports folder and returns the file name.
        /// </summary>
        [HttpPost("export")]
        public async Task<IActionResult> Export([FromBody] ExportExcludedItemDto item)
        {
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.Export,
                HostAddress = this.GetRemoteIpAddressInt()
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            var culture = user.Culture;
            auditLog.AuditLogDomain = GetAuditLogDomain(item.ExportType.ToString());
            var pageId = GetPageId(item.ExportType.ToString());
            // Permission check for the export type's page.
            UserHelper.CheckUserPermission(_context, user, pageId, default, auditLog);

            Guid objGuid = Guid.Empty;
            // Every selected value must parse as a Guid; Guid.Parse throws on any other text, and
            // nothing here catches it.
            var values = item.SelectedValues.Select(x => objGuid = Guid.Parse(x)).ToList();
            // An Undefined type or an empty selection is refused.
            if (item.ExportType == ExcludedItemType.Undefined || !values.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }
            var exportType = item.ExportType.ToString();
            // Only ids of the exported type count, and duplicate names collapse to a single line.
            var excludeNameFromDatabase = await _context.ExcludePathAndExtensions
                .Where(x => values.Contains(x.Id) && x.ExcludeType == exportType).Select(x => x.ExcludeName).Distinct().ToListAsync();

            // Ids that match no row of this type give a 400.
            if (!excludeNameFromDatabase.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            // Each name gets the prefix Import filters on: ext:, file:, windowsprocess: or
            // linuxprocess:. For example, the extension ".log" becomes "ext:.log".
            List<string> prefixExcludeValue = new();
            switch (item.ExportType)
            {
                case ExcludedItemType.ExcludedExtensions:
                    foreach (var ext in excludeNameFromDatabase)
                    {
                        prefixExcludeValue.Add($"ext:{ext}");
                    }
                    break;
                case ExcludedItemType.ExcludedPaths:
                    foreach (var path in excludeNameFromDatabase)
                    {
                        prefixExcludeValue.Add($"file:{path}");
                    }
                    break;
                case ExcludedItemType.ExcludedWindowsProcesses:
                    foreach (var path in excludeNameFromDatabase)
                    {
                        prefixExcludeValue.Add($"windowsprocess:{path}");
                    }
                    break;
                case ExcludedItemType.ExcludedLinuxProcesses:
                    foreach (var path in excludeNameFromDatabase)
                    {
                        prefixExcludeValue.Add($"linuxprocess:{path}");
                    }
                    break;
            }

            // Lines are joined with \n; Import splits on both \r and \n, so the file reads back
            // in.
            var fileText = string.Join("\n", prefixExcludeValue);
            // UTC time down to milliseconds, 17 digits, sets one export's file name apart from the
            // next.
            var dateTime = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            var path2 = ValvarelWebHost.GetExportsPathUnderAppData();
            var fileName = $"Export_{item.ExportType}-{dateTime}.txt";
            var filePath = Path.Combine(path2, fileName);

            // The file is written only if the name is free. CreateText makes an empty file, the
            // handle is closed before WriteAllText reopens the path, and the using declaration
            // disposes the handle again at the end of the scope.
            if (!System.IO.File.Exists(filePath))
            {
                using var fileStream = System.IO.File.CreateText(filePath);
                if (System.IO.File.Exists(filePath))
                {
                    fileStream.Close();
                    System.IO.File.WriteAllText(filePath, fileText);
                }
            }
            // Only the name goes back; the client passes it to DownloadExportedFile to fetch the
            // content.
            return Ok(new {FileName = fileName});
        }
        /// <summary>
        /// Serves a file Export wrote, named in the bound request values along with its item type.
        /// </summary>
        [HttpGet("downloadExportedFile")]
        public async Task<IActionResult> DownloadExportedFile(DownloadExcludedItemDto item)
        {
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt()
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            var pageId = GetPageId(item.ExcludedItemType.ToString());

            // Permission check for the type's page before the file is served.
            UserHelper.CheckUserPermission(_context, user, pageId);

            auditLog.AuditLogDomain = GetAuditLogDomain(item.ExcludedItemType.ToString());
            auditLog.Details = item.FileName;
            // ItemListHelper builds the response for the named file; a null result is logged as
            // Warning and answered with 400.
            var result = ItemListHelper.DownloadExportedItem(item.FileName, HttpContext);
            if (result is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;

            await _context.CreateAuditLogAsync(auditLog, user);

            return result;
        }
        /// <summary>
        /// Maps an ExcludedItemType name to its audit domain; any other string, null included,
        /// falls to the discard and yields the default value.
        /// </summary>
        public AuditLogDomain GetAuditLogDomain(string keys)
        {
            return keys switch
            {
                "ExcludedExtensions" => AuditLogDomain.FileExtensionExcludedItems,
                "ExcludedPaths" => AuditLogDomain.FilePathExcludedItems,
                "ExcludedWindowsProcesses" => AuditLogDomain.WindowsExcludedItems,
                "ExcludedLinuxProcesses" => AuditLogDomain.LinuxExcludedItems,
                _ => default
            };
        }
        /// <summary>
        /// Maps an ExcludedItemType name to its page id; unmatched strings, null included, give the
        /// default PageId.
        /// </summary>
        public PageId GetPageId(string keys)
        {
            return keys switch
            {
                "ExcludedExtensions" => PageId.ExcludedExtensions,
                "ExcludedPaths" => PageId.ExcludedPaths,
                "ExcludedWindowsProcesses" => PageId.ExcludedWindowsProcesses,
                "ExcludedLinuxProcesses" => PageId.ExcludedLinuxProcesses,
                _ => default
            };
        }
        /// <summary>
        /// Adds items from exported-format text: lines with the type's prefix are parsed by
        /// AddItemsAsync and assigned to the chosen devices and groups.
        /// </summary>
        [SuppressMessage("Usage", "PH_S005:Use With Selected Groups")]
        [HttpPost("import")]
        public async Task<IActionResult> Import([FromBody] ImportTextDto importValue)
        {
            var auditLog = new AuditLog() { AuditLogActionType = AuditLogActionType.Import, HostAddress = this.GetRemoteIpAddressInt() };

            var user = await this.FindAuthenticatedUserAsync(_context);

            // Domain and page follow the import's item type.
            auditLog.AuditLogDomain = GetAuditLogDomain(importValue.ItemType.ToString());

            var pageId = GetPageId(importValue.ItemType.ToString());
            UserHelper.CheckUserPermission(_context, user, pageId, auditLog: auditLog);

            // Empty text is refused before any database work.
            if (string.IsNullOrEmpty(importValue.FileText))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            // Counts rows of every type before the import; comparing this with the count
            // afterwards shows whether anything was added.
            var lastItemCount = _context.ExcludePathAndExtensions.Count();
            try
            {
                // Splitting on both characters handles \n and \r\n files; a \r\n pair leaves an
                // empty string between lines, which the prefix filter later drops.
                var excludedItemsValues = importValue.FileText.Split('\r', '\n').ToList();

                if (excludedItemsValues is null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return BadRequest();
                }

                var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
                // A non-admin with no selection falls back to their permitted groups, or is
                // refused at Error severity if they have none. Only IsAdmin is read here.
                if (!checkUserAdminResponse.IsAdmin && !importValue.SelectedGroups.Any() && !importValue.SelectedDevices.Any())
                {
                    if (user.PermittedGroups.Count == 0)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return BadRequest();
                    }
                    else
                    {
                        importValue.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    }
                }

                // The device list and the group list are each checked with the admin result passed
                // in.
                await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, importValue.SelectedDevices, null, true, checkUserAdminResponse);
                await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, importValue.SelectedGroups, null, false, checkUserAdminResponse);

                var actionResult = new List<string>();
                bool hasItem = false;
                // Only lines starting with the type's prefix are kept: for paths, "file:C:\Temp"
                // stays and "ext:.log" is dropped. A type outside the four cases leaves hasItem
                // false.
                switch (importValue.ItemType)
                {
                    case ExcludedItemType.ExcludedExtensions:
                        excludedItemsValues = excludedItemsValues.Where(x => x.StartsWith("ext:")).ToList();
                        hasItem = excludedItemsValues.Any();
                        break;
                    case ExcludedItemType.ExcludedPaths:
                        excludedItemsValues = excludedItemsValues.Where(x => x.StartsWith("file:")).ToList();
                        hasItem = excludedItemsValues.Any();
                        break;
                    case ExcludedItemType.ExcludedWindowsProcesses:
                        excludedItemsValues = excludedItemsValues.Where(x => x.StartsWith("windowsprocess:")).ToList();
                        hasItem = excludedItemsValues.Any();
                        break;
                    case ExcludedItemType.ExcludedLinuxProcesses:
                        excludedItemsValues = excludedItemsValues.Where(x => x.StartsWith("linuxprocess:")).ToList();
                        hasItem = excludedItemsValues.Any();
                        break;
                }
                // No matching lines gives a 404.
                if (!hasItem)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return NotFound();
                }
                // Parses, validates and queues the matching lines.
                await AddItemsAsync(importValue, excludedItemsValues, auditLog);
                await _context.SaveChangesAsync();

                var lastItemCountAfterAdded = _context.ExcludePathAndExtensions.Count();

                // If the total did not grow, for example because AddItemsAsync skipped every line,
                // the import is reported as 404.
                if (lastItemCount >= lastItemCountAfterAdded)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return NotFound();
                }
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                // The audit detail records the uploaded file name.
                auditLog.Details = importValue.FileName;
                await _context.CreateAuditLogAsync(auditLog, user);
                await _context.SaveChangesAsync();
                return Ok(true);
            }
            catch
            {
                // Any exception inside the try, whether from parsing, permission checks or saving,
                // ends as a Warning audit entry and a 400.
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }
        }
        /// <summary>
        /// Turns prefixed import lines into rows for importValue.ItemType, skipping values that
        /// break the type's rules.
        /// </summary>
        [SuppressMessage("Usage", "PH_S005:Use With Selected Groups")]
        public async Task AddItemsAsync(ImportTextDto importValue, List<string> items, AuditLog auditLog)
        {
            // The user and admin flags are looked up again rather than passed in from Import.
            var user = await this.FindAuthenticatedUserAsync(_context);
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            // All raw lines, prefixes included, are joined with '|' into the ExcludeName of one
            // ExcludedInfo that is passed along with each single value.
            var allValuesOfItems = string.Join("|", items);
            
            var excludeHelper = new ExcludedInfo() { ExcludeName = allValuesOfItems, SelectedDevices = importValue.SelectedDevices, SelectedGroups = importValue.SelectedGroups };
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, excludeHelper?.SelectedDevices);
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, excludeHelper?.SelectedGroups);
            // Same rule as Post: a caller with neither admin flag and no selection gets their
            // permitted groups.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted && !excludeHelper.SelectedGroups.Any() && !excludeHelper.SelectedDevices.Any())
            {
                excludeHelper.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            // Exact duplicate lines are added once; lines that differ only in spacing or case stay
            // separate.
            items = items.Distinct().ToList();
            foreach (var item in items)
            {
                string value = "";

                switch (importValue.ItemType)
                {
                    case ExcludedItemType.ExcludedExtensions:
                        // The text after the first prefix is trimmed; a second prefix cuts it
                        // short, so "ext:a ext:b" gives "a".
                        value = item.Split("ext:")[1].Trim();
                        // A leading dot is added when missing, so "log" becomes ".log". An empty
                        // value makes the range throw, which Import's catch turns into a 400.
                        value = value[..1] != "." ? "." + value : value;
                        int dotCount = value.ToCharArray().Count(x => x == '.');

                        // Values with more than one dot are skipped: "tar.gz" becomes ".tar.gz",
                        // which has two dots and is not added.
                        if (dotCount > 1)
                        {
                            continue;
                        }
                        break;
                    case ExcludedItemType.ExcludedPaths:
                        // Paths are taken as given after trimming, with no format check.
                        value = item.Split("file:")[1].Trim();
                        break;
                    case ExcludedItemType.ExcludedWindowsProcesses:
                        value = item.Split("windowsprocess:")[1].Trim();
                        // Windows processes must be at least four characters long and end in .exe
                        // or .dll in lower case, since EndsWith compares case-sensitively;
                        // "app.EXE" is skipped.
                        if (value.Length < 4 || !(value.EndsWith(".exe") || value.EndsWith(".dll")))
                        {
                            continue;
                        }
                        break;
                    case ExcludedItemType.ExcludedLinuxProcesses:
                        value = item.Split("linuxprocess:")[1].Trim();
                        break;
                }
                // Values longer than 260 characters are dropped unless they are paths, which have
                // no length limit here.
                if (value.Length <= 260 || importValue.ItemType is ExcludedItemType.ExcludedPaths)
                {
                    await SettingsHelper.AddExcludePathAndExtension(_context, importValue.ItemType.ToString(), value, excludeHelper);
                }
            }
            // Saves the queued additions; Import saves again afterwards.
            await _context.SaveChangesAsync();
        }
    }
}
