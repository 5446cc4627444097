/*
 * Returns the IoC list for an authenticated user as a data-table result, scoped to what that user
 * may see. After the user and admin checks, one base query of IoC entries with their owner, listed
 * devices and listed groups is narrowed step by step. Whether the user has partner-permitted user
 * ids picks one of three scoping routes. A dialog request also filters by the caller's own entries
 * on request and collapses duplicates in memory before paging, while the table view is paged
 * straight from the database query.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class IoCListController : Controller
    {
        /// <summary>
        /// Builds the response by stacking filters onto one deferred query. Nothing reaches the
        /// database until the de-duplication step or DataTableQuery runs it, so every filter below
        /// becomes part of that single query.
        /// </summary>
        [HttpGet("iocList")]
        public async System.Threading.Tasks.Task<IActionResult> GetIoCListAsync()
        {
            // The resolved user is needed throughout: its Id, Name, Role, Culture and
            // PermittedGroups all drive the filters below.
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Settings, PageId.IoCList);
            // A non-empty Message from the admin check ends the request with BadRequest before any
            // IoC data is read.
            UserHelperResponse response = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(response.Message))
                return BadRequest(response.Message);

            // True only for a caller who is both admin and permitted.
            bool isAdminAndPermitted = response.IsAdmin && response.IsPermitted;

            // Ids of groups whose Type is not Normal. They are loaded once into a list so later
            // filters can use Contains on them. Entries listed to such a group stay visible in
            // both the device/group route and the partner-group route.
            var dynamicGroupIds = _context.Groups.Where(x => x.Type != GroupType.Normal).Select(x => x.Id).ToList();

            // Includes load the owner and the listing collections, and AsNoTracking keeps the
            // entities out of change tracking. The query is still deferred at this point.
            var iocList = _context.IoCList.
                Include(x => x.User).
                Include(x => x.ListedDevices).
                Include(x => x.ListedGroups).
                AsNoTracking();

            // bool.Parse accepts only "true" or "false", ignoring case. Any other value, or a
            // missing parameter, throws before the list is built.
            bool isDialog = bool.Parse(Request.Query["isDialog"]);
            if (isDialog)
            {
                // In the dialog, anyone but the default remote admin loses entries owned by that
                // admin. Entries with no owner are kept.
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                    iocList = iocList.Where(x => !(x.User != null && x.User.Name.Equals(GeneralVariables.DefaultRemoteAdmin)) || x.User == null);
            }

            // Default projection, used unchanged by callers who are admin and permitted.
            // VisibilityOfCreatedByUser works like this: an Administrator owner with a Partner
            // caller gives false, a Partner owner with a Partner caller gives true, and no owner
            // gives false.
            var mappedIocListQuery = iocList.Select(x => new
            {
                Id = x.Id,
                UserId = x.UserId,
                UserName = x.User == null ? string.Empty : x.User.Name,
                Description = x.Description,
                IoCType = x.IoCType,
                Fingerprint = x.Fingerprint,
                Size = x.Size,
                Url = x.Url,
                Process = x.Process,
                FilePath = x.FilePath,
                AssignedGroups = x.ListedGroups.Count,
                AssignedDevices = x.ListedDevices.Count,
                IsEditable = true,
                IsDisabled = x.IsDisabled,
                VisibilityOfCreatedByUser = x.User == null ? false : x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner ? false : true
            });

            // If user is partner
            List<Guid?> partnerPermittedUserIds = new List<Guid?>();
            List<Guid> partnerPermittedGroupIds = new List<Guid>();
            // A failure from either partner lookup is turned into a BadRequest carrying the
            // exception message.
            try
            {
                // The helpers' results are cast to List, so they must actually be lists of these
                // element types.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            // There are three routes. With no partner-permitted users, scoping goes by admin
            // status, groups and devices. With partner users and partner groups, scoping goes by
            // group. With partner users only, entries are filtered by owner id.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                // Callers who are admin and permitted skip this block and keep the full default
                // projection.
                if (!isAdminAndPermitted)
                {
                    // Stays an IQueryable, so its Contains in the next query becomes a subquery
                    // rather than a separate round trip.
                    var devices = _context.Devices
                        .AsNoTracking()
                        .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture))
                        .Select(x => x.Id);


                    var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    // Device ids the user may reach: devices they own, devices in one of their
                    // permitted groups, or devices matched by the helper expression.
                    var deviceIds = await _context.Devices
                       .Where(d => d.UserId == user.Id || d.GroupId != null && groupIds.Contains(d.GroupId.Value) || devices.Contains(d.Id))
                       .Select(d => d.Id).ToListAsync();

                    // If either list has ids, an entry is shown when it is listed to one of those
                    // groups or devices, listed to nothing at all, or listed to a non-Normal
                    // group.
                    if (groupIds.Any() || deviceIds.Any())
                    {
                        mappedIocListQuery = iocList
                            .Where(x => x.ListedGroups.Any(l => groupIds.Contains(l.GroupId))
                                     || x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId))
                                     || (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0)
                                     || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                            .Select(x => new
                            {
                                Id = x.Id,
                                UserId = x.UserId,
                                UserName = x.User == null ? string.Empty : x.User.Name,
                                Description = x.Description,
                                IoCType = x.IoCType,
                                Fingerprint = x.Fingerprint,
                                Size = x.Size,
                                Url = x.Url,
                                Process = x.Process,
                                FilePath = x.FilePath,
                                AssignedGroups = x.ListedGroups.Count,
                                AssignedDevices = x.ListedDevices.Count,
                                IsEditable = true,
                                IsDisabled = x.IsDisabled,
                                VisibilityOfCreatedByUser = x.User == null ? false : x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner ? false : true
                            });
                    }
                    else if (user.Role == UserRole.Partner)
                    {
                        // A Partner with no groups or devices sees entries created by the users
                        // linked to them in PermittedUsers.
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(s => s.PermittedUserId).ToList();
                        // Any other non-admin caller with no groups or devices falls to the
                        // following else, which shows only entries they created.
                        mappedIocListQuery = iocList
                            .Where(x => permittedUsers.Contains(x.CreatedByUserId))
                            .Select(x => new
                            {
                                Id = x.Id,
                                UserId = x.UserId,
                                UserName = x.UserId == null ? string.Empty : x.User.Name,
                                Description = x.Description,
                                IoCType = x.IoCType,
                                Fingerprint = x.Fingerprint,
                                Size = x.Size,
                                Url = x.Url,
                                Process = x.Process,
                                FilePath = x.FilePath,
                                AssignedGroups = x.ListedGroups.Count,
                                AssignedDevices = x.ListedDevices.Count,
                                IsEditable = true,
                                IsDisabled = x.IsDisabled,
                                VisibilityOfCreatedByUser = x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner ? false : true
                            });
                    }
                    else
                        mappedIocListQuery = iocList
                            .Where(x => x.CreatedByUserId == user.Id)
                            .Select(x => new
                            {
                                Id = x.Id,
                                UserId = x.UserId,
                                UserName = x.UserId == null ? string.Empty : x.User.Name,
                                Description = x.Description,
                                IoCType = x.IoCType,
                                Fingerprint = x.Fingerprint,
                                Size = x.Size,
                                Url = x.Url,
                                Process = x.Process,
                                FilePath = x.FilePath,
                                AssignedGroups = x.ListedGroups.Count,
                                AssignedDevices = x.ListedDevices.Count,
                                IsEditable = true,
                                IsDisabled = x.IsDisabled,
                                VisibilityOfCreatedByUser = x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner ? false : true
                            });
                }

                // Entries owned by the default remote admin are hidden from everyone else in the
                // table view. The dialog already removed them above.
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin) && !isDialog)
                {
                    // This compares UserName, which is empty for ownerless entries, so those
                    // entries survive the filter.
                    mappedIocListQuery = mappedIocListQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else if (partnerPermittedGroupIds != null && partnerPermittedGroupIds.Any())
            {
                // Partner group scoping keeps entries listed to a permitted group, entries with no
                // group listing, entries owned by a permitted user, or entries listed to a
                // non-Normal group. Device listings play no part here.
                mappedIocListQuery = iocList
                   .Where(x => x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId))
                            || x.ListedGroups.Count == 0
                            || partnerPermittedUserIds.Contains(x.UserId)
                            || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                    .Select(x => new
                    {
                        Id = x.Id,
                        UserId = x.UserId,
                        UserName = x.UserId == null ? string.Empty : x.User.Name,
                        Description = x.Description,
                        IoCType = x.IoCType,
                        Fingerprint = x.Fingerprint,
                        Size = x.Size,
                        Url = x.Url,
                        Process = x.Process,
                        FilePath = x.FilePath,
                        AssignedGroups = x.ListedGroups.Count,
                        AssignedDevices = x.ListedDevices.Count,
                        IsEditable = true,
                        IsDisabled = x.IsDisabled,
                        VisibilityOfCreatedByUser = x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner ? false : true
                    });
                // On this route default-admin entries are removed in both the dialog and the table
                // view.
                mappedIocListQuery = mappedIocListQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
            }
            else
            {
                // Only entries whose owner id is in the partner-permitted user list remain.
                // Ownerless entries drop out because their null UserId must itself be in the list.
                mappedIocListQuery = mappedIocListQuery
                   .Where(x => partnerPermittedUserIds.Contains(x.UserId));
            }

            try
            {
                if (isDialog)
                {
                    // Read only for dialog requests, and parsed under the same true/false rule as
                    // isDialog.
                    bool isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"]);
                    if (isJustAddedItems)
                    {
                        // Narrows the dialog to entries owned by the caller, after the visibility
                        // rules have been applied.
                        mappedIocListQuery = mappedIocListQuery.Where(x => x.UserId == user.Id);
                    }
                    // Build another query to return only one item from each duplicate group.
                    // Enumerating here runs the query after the visibility filters above, so
                    // de-duplication happens in memory over the entries the caller may see. Two
                    // entries count as duplicates when type, fingerprint, size, URL, path and
                    // process all match. The first one enumerated is kept, so its Id, description
                    // and owner are the ones shown.
                    var finalQuery = mappedIocListQuery.AsEnumerable().DistinctBy(x => new { x.IoCType, x.Fingerprint, x.Size, x.Url, x.FilePath, x.Process }).ToList();
                    // If de-duplication leaves nothing, the query is passed on unchanged rather
                    // than replaced by the empty list.
                    if (finalQuery.Count != 0)
                    {
                        // Wrapping the in-memory list makes DataTableQuery's sorting, filtering
                        // and paging run as LINQ to Objects instead of SQL. For example, two
                        // visible entries with the same type, hash, size, URL, path and process
                        // reach it as one row.
                        mappedIocListQuery = finalQuery.AsQueryable();
                    }
                    // The synchronous Execute is used because the data is already in memory. The
                    // identity selector returns the projected rows as they are.
                    var result = DataTableQuery.Execute(this, mappedIocListQuery, x => x);
                    return Ok(result);
                }
                else
                {
                    // The table view is never de-duplicated, so identical entries appear as
                    // separate rows.
                    var result = await DataTableQuery.ExecuteAsync(this, mappedIocListQuery, x => x, false);
                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
