/*
 * Exposes authenticated, rate-limited HTTP endpoints to list whitelisted URL entries by platform
 * and owner, switch a global active flag, and add or edit a single entry. Each action reads the
 * active user from the HTTP context and passes it to the whitelist service or to the
 * tenant-filtered data context. Any exception is logged and returned as a 400 response carrying
 * its message. Upsert validates the body first, then picks add or update by whether Id is empty,
 * and saves once at the end.
 */
using System.Linq.Expressions;
using Valvarel.RemoteAdministrator.Api.Extensions;
using Valvarel.RemoteAdministrator.Enums;
using Valvarel.RemoteAdministrator.Infrastructures;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.RequestModels.UrlWhitelist;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/urls/whitelist")]
    [Authorize]
    [EnableRateLimiting("default")]
    public partial class UrlWhitelistController : Controller
    {
        /// <summary>
        /// All segments are optional but positional, so a later value such as page can only be
        /// given in the path together with every segment before it.
        /// </summary>
        [HttpGet("{platform?}/{owner?}/{param?}/{page?}/{count?}/{search?}")]
        public async Task<IActionResult> GetUrlEntries(
            PlatformTypes? platform = null,
            OwnerTypes? owner = null,
            int param = 0,
            int page = 0, 
            int count = 10, 
            string? search = null)
        {
            try
            {
                // The requested page size goes through GetValidCount before it reaches the
                // service, so the service receives the helper's result rather than the raw route
                // value.
                count = Utility.GetValidCount(count);
                var activeUser = await HttpContext.FetchActiveUser();
                return Ok(await _urlWhitelist.GetUrlEntries(platform, owner, param, activeUser, page, count, search));
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Service exception occurred.GetUrlEntries, {ex.Message}.");
                return BadRequest(ApiResult<string>.GetFail(ex.Message));
            }
        }


        /// <summary>
        /// The new state comes from the request body as a bare JSON true or false, while owner and
        /// platform come from the route.
        /// </summary>
        [HttpPost("activate-global/{ownerType}/{platformType}")]
        public async Task<IActionResult> SetGlobalState([FromRoute]OwnerTypes ownerType, [FromRoute]PlatformTypes platformType, [FromBody]bool isActive)
        {
            try
            {
                var activeUser = await HttpContext.FetchActiveUser();
                await _urlWhitelist.SetGlobalStateAsync(activeUser, ownerType, platformType, isActive);

                _logger.LogInformation($"IsActive value set successfully, {ownerType}");

                return Ok(ApiResult<int>.GetOk());
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Service exception occurred in SetGlobalState, {JsonConvert.SerializeObject(ex.Message)}.");
                return BadRequest(ApiResult<string>.GetFail(ex.Message));
            }
        }

        [HttpPost("upsert")]
        public async Task<IActionResult> UpsertUrlEntry([FromBody] UrlEntryDto value)
        {
            try
            {
                ValidateUrlEntryModel(value);

                var activeUser = await HttpContext.FetchActiveUser();

                // An empty Id marks a new entry; any other Id is treated as an edit of an existing
                // row.
                if (value.Id == Guid.Empty)
                {
                    await ValidateUrlAdd(value, activeUser);
                    var urlEntry = value.ToModel();
                    _urlWhitelist.Add(urlEntry);
                    _logger.LogInformation($"Research value add successfully. {value.Platform}/{value.Url}");

                    // The audit record is built from the model that was just added, before the
                    // changes are saved.
                    await _auditLog.RegisterAdditionAudit(urlEntry, activeUser);
                }
                else
                {
                    await ValidateUrlUpdate(value, activeUser);

                    // The lookup matches both the Id and the caller's tenant id.
                    var entry = await _uow.Context.UrlWhitelist.Where(m => m.Id == value.Id).FirstOrDefaultAsync(m => m.TenantId == activeUser.UserType.TenantId);

                    // This runs before the fields are copied, so the helper still sees the entry's
                    // previous SiteUserName.
                    if (entry.SiteUserName != value.SiteUserName)
                        await UpdateEntryGroupsForChangeSiteUserName(entry, activeUser);

                    var oldVersionEntry = entry.DeepClone();
                    entry.Platform = value.Platform.Value;
                    entry.Url = value.Url;
                    entry.ManualHandling = value.ManualHandling;
                    entry.AllowedForAll = value.AllowedForAll;
                    entry.Archived = value.Archived;
                    entry.Order = value.Order;

                    entry.SiteUserName = value.SiteUserName;

                    _urlWhitelist.Update(entry);
                    _logger.LogInformation($"Research value updated successfully. {value.Platform}/{value.Url}");
                }

                // A single save commits the changes tracked by the context for whichever branch
                // ran.
                await _uow.Context.SaveChangesAsync();

                return Ok(ApiResult<int>.GetOk());
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Service exception occurred in UpsertUrlEntry, {JsonConvert.SerializeObject(ex.Message)}.");
                return BadRequest(ApiResult<string>.GetFail(ex.Message));
            }
        }
    }
}
