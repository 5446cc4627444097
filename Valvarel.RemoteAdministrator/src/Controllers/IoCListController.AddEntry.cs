/*
 * Handles the POST that adds an IoC list entry, together with any device and group black/white
 * list rows that go with it. The request first starts an audit record and checks the
 * Administration permission. It then builds the device and group rows from the groups the user can
 * access, and sets the item's URL, hash, Android and iOS flags. Finally it stores the entry, the
 * audit and the related rows, in that order.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.LiveStorage;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Svc.Extensions;
using Valvarel.RemoteAdministrator.Svc.Filters;
using Valvarel.RemoteAdministrator.Svc.HelperModels;
using Valvarel.RemoteAdministrator.Svc.Models;
using Valvarel.RemoteAdministrator.Svc.Services.Device;
using Valvarel.RemoteAdministrator.Svc.Services.IoC;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/ioc")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class IoCListController : Controller
    {
        /// <summary>
        ///     POST: api/ioc
        ///     Add an IoC list entry
        /// </summary>
        [HttpPost]
        [ValidateModel]
        public async Task<IActionResult> CreateEntry(
            [FromBody] IoCListItemDto item)
        {
            User user = await GetUserAsync();
            // The audit starts before the permission check, so a denied request is still logged
            // with its payload.
            AuditLog audit = new("IoCListItem", CurrentUserId).LogCreateRequest(item);
            UserHelperResponse permissionResp =
                await _userHelper.HasPermissionAsync(PermissionAreas.Administration);
            if (!permissionResp.IsSuccess)
            {
                await SaveAuditLogAsync(audit.LogNoPermission(permissionResp.PermissionMissingAreaId.Value));
                return permissionResp.ToResponse();
            }

            // The same list of accessible group ids is passed to both row builders, along with the
            // item, the audit and the user.
            List<Guid> commaSepValues = _permissionHelper.GetGroupIdsUserHasAccessTo();
            List<DeviceBlackAndWhiteEntry> deviceBlackWhiteEntry =
                await GetDeviceIdsFromBlackListWhiteList(item, audit, user, commaSepValues);
            List<GroupBlackAndWhiteEntry> groupBlackWhiteEntry =
                await GetGroupIdsFromGroupBlackListWhiteList(item, audit, user, commaSepValues);

            // If either builder returns null, the request ends with a 404 before anything is
            // written. An empty list passes this check and simply adds no rows.
            if (deviceBlackWhiteEntry is null || groupBlackWhiteEntry is null)
            {
                return NotFound();
            }

            User currentUser = await _userManager.GetUserAsync(User);
            // These four updates change the DTO before it is converted, so the stored entity
            // carries the resulting flags.
            await UpdateIsUrlFlagBasedOnCheckingUrl(item);
            await UpdateIsHashFlagBasedOnCheckingHash(item);
            await UpdateIsAndroidPackageFlagBasedOnCheckingCondition(item);
            await UpdateIsIOSPackageFlagBasedOnCheckingCondition(item);

            IoCListItem? entry = (await _context.IoCListItems.AddAsync(item.ToIoCListItemEntity(CurrentCulture))).Entity;
            // The entry is committed by itself first. Device and group rows follow in separate
            // SaveChanges calls, each made only when its list has items.
            await _context.SaveChangesAsync();

            audit = audit
                .WithDescription("Added IoC list entry.")
                .Build();
            await SaveAuditLogAsync(audit);

            if (deviceBlackWhiteEntry.Any())
            {
                _context.AddRange(deviceBlackWhiteEntry);
                await _context.SaveChangesAsync();
            }

            if (groupBlackWhiteEntry.Any())
            {
                _context.AddRange(groupBlackWhiteEntry);
                await _context.SaveChangesAsync();
            }

            // The Location header points to page 1 of the listing at the default page size. The
            // body is the saved entity mapped back to a DTO.
            return CreatedAtAction(
               nameof(GetEntriesPage),
               new { page = 1, pageSize = PageAndPageSizeConstants.DefaultPageSize },
               _mapper.Map<IoCListItemDto>(entry)
           );
        }
    }
}
