/*
 * Serves the HTTP endpoints that create, edit, read, delete and page URL whitelist entries for the
 * signed-in caller. Each action looks up the current user with Common.Users.Get and hands the data
 * work to private helpers on this partial controller. It then writes an AuditLog through
 * _SaveAuditLogAsync and wraps the result with Helper.SendApiResponse. Save, edit and list first
 * build a UserHelperResponse holding group ids, device ids and the user, and pass it to their
 * helper. Any exception is written to the error log twice, once prefixed with the method name and
 * once as exc.ToString(), and the caller gets a failure envelope with status 400.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/urls/whitelist")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class UrlWhitelistController : Controller
    {
        /// <summary>
        /// Creates an entry from the posted UrlEntryDto and returns whatever
        /// _SaveUrlWhitelistEntryAsync produces as the response data.
        /// </summary>
        [HttpPost("save")]
        [Valvarel.RemoteAdministrator.Filters.EnableThrottling(nameof(UserAccountStatus.ReadWrite))]
        public async Task<IActionResult> SaveUrlWhitelistEntry([FromBody] UrlEntryDto value)
        {
            try
            {
                // A model that fails validation gets the framework's BadRequest with the
                // ModelState errors, not the SendApiResponse envelope, and no audit is written.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                var user = await Common.Users.Get();
                // Group and device ids come from the DTO's UserGroupId and DeviceId, so the entry
                // is scoped to what the request names rather than to everything the user can
                // reach.
                UserHelperResponse userHelperResponse = new UserHelperResponse()
                {
                    GroupsIds = await Common.UserGroups.GetGroupsIds(value.UserGroupId),
                    DevicesIds = await Common.UserGroups.GetDevicesIds(value.DeviceId),
                    User = user
                };
                // The audit entry is written only after this call returns. If the save throws, the
                // catch block answers 400 and no audit is recorded.
                var urlWhitelistEntryToSave = await _SaveUrlWhitelistEntryAsync(value, userHelperResponse);
                AuditLog auditLog = new AuditLog()
                {
                    ActionDone = "Url Whitelist Entry",
                    UserId = user.Id
                };
                // If the audit write throws after a successful save, the catch still answers 400
                // even though the entry is already stored.
                await _SaveAuditLogAsync(auditLog);

                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Url Whitelist Entry saved.", true, urlWhitelistEntryToSave, 200);

            }
            catch (Exception exc)
            {
                var error = "UrlWhitelistController.cs Method: SaveUrlWhitelistEntry" + exc;
                var exception = exc.ToString();
                Common.Helper.WriteErrorLog(error);
                Common.Helper.WriteErrorLog(exception);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Problem getting Url Whitelist Entry...", false, string.Empty, 400);
            }
        }

        /// <summary>
        /// Updates the entry named in the route with the posted DTO. Scoping follows the same rules
        /// as save.
        /// </summary>
        [HttpPut("edit/{urlWhitelistEntryId}")]
        [Valvarel.RemoteAdministrator.Filters.EnableThrottling(nameof(UserAccountStatus.ReadWrite))]
        public async Task<IActionResult> EditUrlWhitelistEntry(Guid urlWhitelistEntryId, [FromBody] UrlEntryDto value)
        {
            try
            {
                // The empty-Guid check runs before model validation, so an all-zero id answers 404
                // even when the body is also invalid.
                if (urlWhitelistEntryId == Guid.Empty)
                {
                    return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Invalid URL Whitelist Entry ID", false, string.Empty, 404);
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                var user = await Common.Users.Get();
                UserHelperResponse userHelperResponse = new UserHelperResponse()
                {
                    GroupsIds = await Common.UserGroups.GetGroupsIds(value.UserGroupId),
                    DevicesIds = await Common.UserGroups.GetDevicesIds(value.DeviceId),
                    User = user
                };
                // The helper's result is returned unchanged as the response data.
                var response = await _EditUrlWhitelistEntryAsync(urlWhitelistEntryId, value, userHelperResponse);
                AuditLog auditLog = new AuditLog()
                {
                    ActionDone = "Url Whitelist Entry Edit",
                    UserId = user.Id
                };
                await _SaveAuditLogAsync(auditLog);

                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Url Whitelist Entry updated.", true, response, 200);
            }
            catch (Exception exc)
            {
                var error = "UrlWhitelistController.cs Method: EditUrlWhitelistEntry" + exc;
                var exception = exc.ToString();
                Common.Helper.WriteErrorLog(error);
                Common.Helper.WriteErrorLog(exception);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Problem getting Url Whitelist Entry...", false, string.Empty, 400);
            }
        }

        /// <summary>
        /// Returns one entry projected to UrlEntryDto. DeviceBlackAndWhiteEntryId maps to DeviceId
        /// and GroupBlackAndWhiteEntryId maps to UserGroupId.
        /// </summary>
        [HttpGet("single/info/{urlWhitelistEntryId}")]
        [Valvarel.RemoteAdministrator.Filters.EnableThrottling(nameof(UserAccountStatus.ReadOnly))]
        public async Task<IActionResult> GetWhitelistEntryByIdAsync(Guid urlWhitelistEntryId)
        {
            try
            {
                if (urlWhitelistEntryId == Guid.Empty)
                {
                    return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Invalid Url Whitelist ID", false, string.Empty, 404);
                }

                // The projection runs inside the EF query, so only the listed columns are read.
                // When no row matches, FirstOrDefaultAsync yields null, and the action still
                // answers success with status 200 and null data.
                var response = await DataContext._context.UrlWhitelistEntries.Where(x => x.Id == urlWhitelistEntryId).Select(p => new UrlEntryDto
                {
                    Id = p.Id,
                    Value = p.Value,
                    Type = p.Type,
                    ApplyType = p.ApplyType,
                    DeviceId = p.DeviceBlackAndWhiteEntryId,
                    UserGroupId = p.GroupBlackAndWhiteEntryId
                }).FirstOrDefaultAsync();

                // The user is resolved only after the lookup and is used only for the audit entry.
                // The lookup itself filters on the id alone.
                var user = await Common.Users.Get();
                AuditLog auditLog = new AuditLog()
                {
                    ActionDone = "Url Whitelist Entry list",
                    UserId = user.Id,
                };
                await _SaveAuditLogAsync(auditLog);

                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Url Whitelist Entry list.", true, response, 200);
            }
            catch (Exception exc)
            {
                var error = "UrlWhitelistController.cs Method: GetWhitelistEntryByIdAsync" + exc;
                var exception = exc.ToString();
                Common.Helper.WriteErrorLog(error);
                Common.Helper.WriteErrorLog(exception);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Problem getting Url Whitelist Entry...", false, string.Empty, 400);
            }
        }

        /// <summary>
        /// Deletes by id and answers with an empty-string data payload on success.
        /// </summary>
        [HttpDelete("delete/{urlWhitelistEntryId}")]
        [Valvarel.RemoteAdministrator.Filters.EnableThrottling(nameof(UserAccountStatus.ReadWrite))]
        public async Task<IActionResult> DeleteWhitelistEntry(Guid urlWhitelistEntryId)
        {
            try
            {
                if (urlWhitelistEntryId == Guid.Empty)
                {
                    return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Invalid Url Whitelist ID", false, string.Empty, 404);
                }
                // The delete runs before the user is resolved. If Users.Get or the audit write
                // then throws, the entry is already gone but the response is 400.
                await _DeleteWhitelistEntry(urlWhitelistEntryId);
                var user = await Common.Users.Get();
                AuditLog auditLog = new AuditLog()
                {
                    ActionDone = "Url Whitelist Entry Deleted",
                    UserId = user.Id
                };
                await _SaveAuditLogAsync(auditLog);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Url Whitelist Entry Deleted", true, string.Empty, 200);
            }
            catch (Exception exc)
            {
                var error = "UrlWhitelistController.cs Method: DeleteWhitelistEntry" + exc;
                var exception = exc.ToString();
                Common.Helper.WriteErrorLog(error);
                Common.Helper.WriteErrorLog(exception);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Problem getting Url Whitelist Entry...", false, string.Empty, 400);
            }
        }

        /// <summary>
        /// Pages entries visible to the caller. skipCount and pageSize are passed unchanged to
        /// _GetUrlWhitelistEntriesAsync, which applies them.
        /// </summary>
        [HttpGet("all/{skipCount}/{pageSize}")]
        [Valvarel.RemoteAdministrator.Filters.EnableThrottling(nameof(UserAccountStatus.ReadOnly))]
        public async Task<IActionResult> GetUrlWhitelistEntries(int skipCount, int pageSize)
        {
            try
            {
                var user = await Common.Users.Get();
                // Unlike save and edit, the group and device ids here are derived from the user
                // through _GetGroupsIdsAsync and _GetAllDevicesAsync, not from a request body.
                UserHelperResponse userHelperResponse = new UserHelperResponse()
                {
                    GroupsIds = await _GetGroupsIdsAsync(user),
                    DevicesIds = await _GetAllDevicesAsync(user),
                    User = user
                };

                List<UrlWhitelistEntry> urlWhitelistEntries =  await _GetUrlWhitelistEntriesAsync(skipCount, pageSize, userHelperResponse);

                // Entries are mapped to DTOs in memory with the same field mapping as the single
                // lookup. An empty page yields an empty list with success and status 200.
                List<UrlEntryDto> response = new List<UrlEntryDto>();
                foreach (UrlWhitelistEntry entry in urlWhitelistEntries)
                {
                    response.Add(new UrlEntryDto()
                    {
                        Id = entry.Id,
                        Value = entry.Value,
                        Type = entry.Type,
                        ApplyType = entry.ApplyType,
                        DeviceId = entry.DeviceBlackAndWhiteEntryId,
                        UserGroupId = entry.GroupBlackAndWhiteEntryId
                    });
                }
                AuditLog auditLog = new AuditLog()
                {
                    ActionDone = "Url whitelist entries list",
                    UserId = user.Id
                };
                // One audit row is written per page request, whatever the number of entries
                // returned.
                await _SaveAuditLogAsync(auditLog);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Url Whitelist Entries list.", true, response, 200);
            }
            catch (Exception exc)
            {
                // The failure message here says "entries", unlike the single-entry actions, which
                // helps tell the list failure apart in the response.
                var error = "UrlWhitelistController.cs Method: GetUrlWhitelistEntries" + exc;
                var exception = exc.ToString();
                Common.Helper.WriteErrorLog(error);
                Common.Helper.WriteErrorLog(exception);
                return Valvarel.RemoteAdministrator.Common.Helper.SendApiResponse("Problem getting Url Whitelist entries...", false, string.Empty, 400);
            }
        }
    }
}
