/*
 * Serves the authenticated HTTP API under api/usbs for removable-media control: USB whitelist
 * entries, MIME types, media types, external media logs and permissions, plus whitelist import and
 * export and a device-finder executable download. Each action resolves the caller through the
 * DbContext and runs the page-permission check. Mutating actions first build an AuditLog with
 * action type, client address and domain, and whichever exit path runs fills in severity and
 * details before writing it. List actions narrow an EF Core query either by the caller's role or
 * by a partner-supplied id list, then hand it to DataTableQuery. Deleting or renaming whitelist
 * entries, MIME types or media types also rewrites the EnableDeviceControl JSON stored in every
 * policy so that it stops naming the old value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.RateLimiting;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller except the one marked AllowAnonymous. All
    /// actions share the "default" rate-limiting policy, and the controller is left out of
    /// generated API descriptions.
    /// </summary>
    [Authorize]
    [Route("api/usbs")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class UsbsController : Controller
    {
        /// <summary>
        /// Request-scoped EF Core context. Queries, tracked edits, the policy JSON rewrites and
        /// audit writes all go through it, so they share one change tracker for the whole request.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// Its ConfigurationProvider drives ProjectTo, which turns entity queries into DTO queries
        /// that still run in the database.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Called whenever model binding or validation fails. It receives the half-built audit log
        /// and produces the response returned to the client.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        /// <summary>
        /// Dependencies come from the ASP.NET Core container and are stored for the lifetime of the
        /// request.
        /// </summary>
        public UsbsController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        /// <summary>
        ///  Returns a list of USB entries accessible to the current user
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetUsbEntries()
        {
            // Read actions pass their page in the second PageId slot and no audit log. Write
            // actions pass the page in the first slot together with the audit log.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ExternalMediaWhiteList);
            // The query stays unexecuted until DataTableQuery runs it, so every Where added below
            // is translated into the same SQL statement.
            var query = _context.UsbEntries.ProjectTo<UsbWhitelistDto>(_mapper.ConfigurationProvider);
            // Starts as an empty list, so the role-based branch below applies unless the helper
            // returns a non-empty list.
            var partnerPermittedUserIds = new List<Guid?>();
            try
            {
                // The helper derives the id list from the request. The result is cast to
                // List<Guid?> so that Contains can be translated against the nullable UserId.
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, this.Request);
            }
            catch (Exception ex)
            {
                // Any failure while reading the partner list ends the request with 400 and the
                // exception message as the body.
                return BadRequest(ex.Message);
            }

            // The role-based filtering runs only when no partner list was supplied. Administrators
            // skip the owner filter.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (user.Role != UserRole.Administrator)
                {
                    if (user.Role == UserRole.Partner)
                    {
                        // The partner's permitted user ids are materialized first. EF Core then
                        // translates the Contains call below into an IN list over those ids.
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        query = query.Where(x => permittedUsers.Contains(x.UserId));
                    }
                    else
                    {
                        // Users who are neither administrators nor partners see only entries whose
                        // UserId is their own.
                        query = query.Where(x => x.UserId == user.Id);
                    }
                }
                // Entries of the built-in default remote-admin account are hidden from every
                // caller except that account. This also applies to administrators, but only in
                // this branch.
                if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    query = query.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else
            {
                // A non-empty partner list replaces all role-based filtering, and entries of the
                // default remote-admin account are not hidden here.
                query = query.Where(x => partnerPermittedUserIds.Contains(x.UserId));
            }

            // Both query parameters must be present and hold "true" or "false" in any letter case.
            // bool.Parse throws FormatException for a missing or empty value.
            var isDialog = bool.Parse(Request.Query["isDialog"].ToString());
            var isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());
            // Only when both flags are true is the list cut down to the caller's own entries, on
            // top of any filter applied above.
            if (isDialog && isJustAddedItems)
            {
                query = query.Where(x => x.UserId == user.Id);
            }
            // The identity projection passes the DTOs through unchanged. Paging, sorting and
            // searching are left to DataTableQuery.
            var result = await DataTableQuery.ExecuteAsync(this, query, x => x);
            return this.Ok(result);

        }


        /// <summary>
        /// Gets a USB entry by Id.
        /// </summary>
        /// <param name="id">The entry Id.</param>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetMediaWhitelistEntry(Guid id)
        {
            // The audit entry is written only when the id is not found. A successful read returns
            // without an audit record.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ExternalMediaWhiteList);
            // Projecting before FirstOrDefaultAsync fetches only the DTO columns. When no row
            // matches, the result is null.
            var usbEntry = await _context.UsbEntries.ProjectTo<UsbWhitelistDto>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(x => x.Id == id);
            if (usbEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return NotFound();
            }
            // Hours are stored in UTC form. A DateTime built without a kind counts as UTC for
            // ToLocalTime, so only the hour is shifted. Example: stored 6 on a server at UTC+3
            // gives 09:00 local, so 9 is returned; stored 22 gives 01:00 on the next day, so 1.
            usbEntry.StartHour = new DateTime(2018, 1, 1, usbEntry.StartHour, 0, 0).ToLocalTime().Hour;
            usbEntry.EndHour = new DateTime(2018, 1, 1, usbEntry.EndHour, 0, 0).ToLocalTime().Hour;
            return Ok(usbEntry);
        }


        /// <summary>
        /// Updates an USB entry.
        /// </summary>
        /// <param name="id">The entry Id.</param>
        /// <param name="usbEntry">The entry data.</param>
        [HttpPut("{id}")]
        public async Task<IActionResult> PutMediaWhitelistEntry(Guid id, [FromBody] MediaWhitelistEntry usbEntry)
        {
            // The audit record is shared by every exit path below. Each path sets the severity,
            // and the success path also sets the details.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            // Validation failures are handed to the helper before the permission check runs.
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            // This call receives the audit log, so the helper can record a denied attempt against
            // it.
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ExternalMediaWhiteList, PageId.Undefined, auditLog);
            // The row is looked up by the id in the body, not by the route id. The two are only
            // compared further down.
            var usbWhitelistEntry = await _context.UsbEntries.FindAsync(usbEntry.Id);
            if (usbWhitelistEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }

            var usbWhitelistQuery = _context.UsbEntries.AsQueryable();
            var usbBlackListQuery = _context.UsbBlacklistEntries.AsQueryable();

            // In serial-number mode an entry can hold several serials separated by commas. A clash
            // on any single serial rejects the whole update.
            if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
            {
                // The split does no trimming, so "A1, B2" yields "A1" and " B2", and " B2" will
                // not equal a stored "B2".
                var serialNumbersToDenied = usbEntry.SerialNumber.Split(',');

                // Only the caller's own serial-number entries are checked, and the entry being
                // edited is excluded so it does not clash with itself.
                var checkWhiteList = usbWhitelistQuery.Where(x => x.Id != usbEntry.Id && x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
                if (checkWhiteList != null)
                {
                    foreach (var entity in checkWhiteList)
                    {
                        var serialNumberSplit = entity.SerialNumber.Split(',');
                        foreach (var serialNumber in serialNumberSplit)
                        {
                            // Example: the new value "A1,B2" against a stored "C3,B2" matches on
                            // B2, and the update is refused with AlreadyExist.
                            if (serialNumbersToDenied.Any(x => x.Equals(serialNumber)))
                            {
                                // This path returns without writing an audit entry, unlike the
                                // blacklist clash below.
                                return BadRequest("AlreadyExist");
                            }
                        }
                    }
                }
                if (usbBlackListQuery != null)
                {
                    // Blacklist entries created by the caller are checked in the same way. A
                    // serial found on the caller's blacklist cannot be whitelisted.
                    var checkBlackList = usbBlackListQuery.Where(x => x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
                    if (checkBlackList != null)
                    {
                        foreach (var entity in checkBlackList)
                        {
                            var serialNumberSplit = entity.SerialNumber.Split(',');
                            foreach (var serialNumber in serialNumberSplit)
                            {
                                if (serialNumbersToDenied.Any(x => x.Equals(serialNumber)))
                                {
                                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                                    return BadRequest("FoundItemFromBlackList");
                                }
                            }
                        }
                    }
                }
            }
            else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
            {
                // In vendor-and-model mode a clash needs both the vendor and the model to be
                // equal, again only among the caller's own entries and excluding this one.
                var checkWhiteList = usbWhitelistQuery.FirstOrDefault(x => x.Id != usbEntry.Id && x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                if (checkWhiteList != null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                    return BadRequest("AlreadyExist");
                }
                if (usbBlackListQuery != null)
                {
                    // The blacklist check needs no self-exclusion because the entry being edited
                    // lives in the whitelist table.
                    var checkBlackList = usbBlackListQuery.FirstOrDefault(x => x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                    if (checkBlackList != null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);

                        return BadRequest("FoundItemFromBlackList");
                    }
                }
            }

            // A fixed reference day with Local kind. Only the hour survives the conversion, so the
            // offset used is the one in force on that day.
            var arbitrary = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Local);
            // The incoming values are copied onto the tracked entity loaded above. Ownership
            // fields (UserId, CreatedByUserId) keep their stored values.
            usbWhitelistEntry.Description = usbEntry.Description;
            usbWhitelistEntry.SerialNumber = usbEntry.SerialNumber;
            usbWhitelistEntry.Vendor = usbEntry.Vendor;
            usbWhitelistEntry.Model = usbEntry.Model;
            usbWhitelistEntry.ControlType = usbEntry.ControlType;
            usbWhitelistEntry.IsAuthorizationPeriodEnable = usbEntry.IsAuthorizationPeriodEnable;
            usbWhitelistEntry.SumOfDayIds = usbEntry.SumOfDayIds;
            usbWhitelistEntry.IsAllDay = usbEntry.IsAllDay;
            // Converts the local hour the user entered into the stored UTC hour. Example: at
            // UTC+3, 9 becomes 09:00 local, then 06:00 UTC, so 6 is stored; 1 becomes 22 on the
            // previous day, so 22 is stored. Minutes are copied unchanged.
            usbWhitelistEntry.StartHour = arbitrary.AddHours(int.Parse(usbEntry.StartHour.ToString())).ToUniversalTime().Hour;
            usbWhitelistEntry.StartMinute = usbEntry.StartMinute;
            usbWhitelistEntry.EndHour = arbitrary.AddHours(int.Parse(usbEntry.EndHour.ToString())).ToUniversalTime().Hour;
            usbWhitelistEntry.EndMinute = usbEntry.EndMinute;

            // The route id must equal the body id. Otherwise the request gets 400 without saving.
            if (id != usbEntry.Id)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return BadRequest();
            }
            // Update marks the whole entity as modified, so every column is written, not only the
            // ones that changed.
            _context.UsbEntries.Update(usbWhitelistEntry);
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // A concurrency failure is split into two cases. If the row has been deleted
                // meanwhile, the caller gets 404 with a message in their own language.
                if (!MediaWhitelistEntryExists(id))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                    return NotFound(weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, currentUser.Culture.GetLanguageEnum()));
                }
                else
                {
                    // If the row still exists, a Warning audit entry with the English message is
                    // written and the exception is rethrown to the framework.
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    auditLog.Details = weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, currentUser.Culture.GetLanguageEnum());
                    throw;
                }
            }

            // The audit details name the device. Serial mode logs the raw comma list, and
            // vendor-and-model mode logs whichever parts are present.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
            {
                auditLog.Details = usbEntry.SerialNumber;
            }
            else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
            {
                // Example: vendor "V1" and model "M2" give "V1-M2". Only a model gives "M2". If
                // both are null, Details stays unset.
                if (usbEntry.Vendor != null && usbEntry.Model != null)
                {
                    auditLog.Details = usbEntry.Vendor + "-" + usbEntry.Model;
                }
                else if (usbEntry.Vendor == null && usbEntry.Model != null)
                {
                    auditLog.Details = usbEntry.Model;
                }
                else if (usbEntry.Vendor != null && usbEntry.Model == null)
                {
                    auditLog.Details = usbEntry.Vendor;
                }
            }

            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NoContent();
        }


        /// <summary>
        /// Creates a new USB entry.
        /// </summary>
        /// <param name="usbEntry">The entry data.</param>
        [HttpPost]
        public async Task<IActionResult> PostMediaWhitelistEntry([FromBody] MediaWhitelistEntry usbEntry)
        {
            // Creation follows the same validation, permission and duplicate-check order as the
            // update, but there is no existing row to exclude.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            UserHelper.CheckUserPermission(_context, currentUser, PageId.ExternalMediaWhiteList, PageId.Undefined, auditLog);

            var usbWhitelistQuery = _context.UsbEntries.AsQueryable();
            var usbBlackListQuery = _context.UsbBlacklistEntries.AsQueryable();
            if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
            {
                var serialNumbersToDenied = usbEntry.SerialNumber.Split(',');
                // Every serial-number entry the caller owns is loaded and compared in memory,
                // because the comma lists cannot be matched by a single SQL equality.
                var checkWhiteList = usbWhitelistQuery.Where(x => x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
                if (checkWhiteList.Any())
                {
                    foreach (var entity in checkWhiteList)
                    {
                        var serialNumberSplit = entity.SerialNumber.Split(',');
                        foreach (var serialNumber in serialNumberSplit)
                        {
                            if (serialNumbersToDenied.Any(x => x.Equals(serialNumber)))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                                await _context.CreateAuditLogAsync(auditLog, currentUser);

                                // A clash with the caller's own whitelist is audited here before
                                // the 400 is returned.
                                return BadRequest("AlreadyExist");
                            }
                        }
                    }
                }
                if (usbBlackListQuery != null)
                {
                    var checkBlackList = usbBlackListQuery.Where(x => x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
                    if (checkBlackList != null)
                    {
                        foreach (var entity in checkBlackList)
                        {
                            var serialNumberSplit = entity.SerialNumber.Split(',');
                            foreach (var serialNumber in serialNumberSplit)
                            {
                                if (serialNumbersToDenied.Any(x => x.Equals(serialNumber)))
                                {
                                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                                    return BadRequest("FoundItemFromBlackList");
                                }
                            }
                        }
                    }
                }
            }
            else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
            {

                if (usbWhitelistQuery != null)
                {
                    // A new entry clashes with any of the caller's whitelist rows that have the
                    // same vendor and model, whatever their control type.
                    var checkWhiteList = usbWhitelistQuery.FirstOrDefault(x => x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                    if (checkWhiteList != null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);

                        return BadRequest("AlreadyExist");
                    }
                }
                if (usbBlackListQuery != null)
                {
                    var checkBlackList = usbBlackListQuery.FirstOrDefault(x => x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                    if (checkBlackList != null)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);

                        return BadRequest("FoundItemFromBlackList");
                    }
                }
            }


            // The same local reference day as in the update, so created and updated hours are
            // stored in the same UTC form.
            var arbitrary = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Local);

            // Whatever the body says, both the owner and the creator are set to the caller. This
            // is what the per-user duplicate checks rely on.
            usbEntry.UserId = currentUser.Id;
            usbEntry.CreatedByUserId = currentUser.Id;
            // Both timestamps receive the same UTC instant, so a fresh entry shows no later
            // modification.
            usbEntry.CreationTime = usbEntry.ModificationTime = DateTime.UtcNow;
            // Example: at UTC+3, a start hour of 8 is stored as 5.
            usbEntry.StartHour = arbitrary.AddHours(int.Parse(usbEntry.StartHour.ToString())).ToUniversalTime().Hour;
            usbEntry.EndHour = arbitrary.AddHours(int.Parse(usbEntry.EndHour.ToString())).ToUniversalTime().Hour;

            _context.UsbEntries.Add(usbEntry);
            // The row is saved before the audit entry is written, so a failed save leaves no
            // success record.
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
            {
                auditLog.Details = usbEntry.SerialNumber;
            }
            else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
            {
                if (usbEntry.Vendor != null && usbEntry.Model != null)
                {
                    auditLog.Details = usbEntry.Vendor + "-" + usbEntry.Model;
                }
                else if (usbEntry.Vendor == null && usbEntry.Model != null)
                {
                    auditLog.Details = usbEntry.Model;
                }
                else if (usbEntry.Vendor != null && usbEntry.Model == null)
                {
                    auditLog.Details = usbEntry.Vendor;
                }
            }

            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok();
        }


        /// <summary>
        /// Deletes a USB entry.
        /// </summary>
        /// <param name="id">The entry Id.</param>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteMediaWhitelistEntry(Guid id)
        {
            // Deletion also removes the entry's id from every policy that selected it, so no
            // policy keeps pointing at a missing entry.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.ExternalMediaWhiteList, PageId.Undefined, auditLog);
            // FindAsync checks the change tracker first and then the database. A missing id
            // returns null.
            var usbEntry = await _context.UsbEntries.FindAsync(id);
            if (usbEntry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }


            _context.UsbEntries.Remove(usbEntry);
            // The row is deleted and saved before the policies are touched. Policy rewrites that
            // fail later cannot bring it back.
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
            {
                auditLog.Details = usbEntry.SerialNumber;
            }
            else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
            {
                if (usbEntry.Vendor != null && usbEntry.Model != null)
                {
                    auditLog.Details = usbEntry.Vendor + "-" + usbEntry.Model;
                }
                else if (usbEntry.Vendor == null && usbEntry.Model != null)
                {
                    auditLog.Details = usbEntry.Model;
                }
                else if (usbEntry.Vendor != null && usbEntry.Model == null)
                {
                    auditLog.Details = usbEntry.Vendor;
                }
            }

            // All policies are loaded with their properties and scanned in memory, because the
            // references sit inside JSON text.
            var policies = await _context.Policies.Include(x => x.PolicyProperties).ToListAsync();
            foreach (var policy in policies)
            {
                // Only the property named EnableDeviceControl holds the device-control settings as
                // JSON. Policies without it are skipped.
                var policyProperty = policy.PolicyProperties.FirstOrDefault(y => y.Name == "EnableDeviceControl");

                if (policyProperty != null)
                {
                    // Json.NET matches property names case-insensitively by default, so the
                    // camel-case JSON written back below reads in again.
                    var enableDeviceControlDto = JsonConvert.DeserializeObject<EnableDeviceControlDto>(policyProperty.Value);
                    if (enableDeviceControlDto != null)
                    {

                        // Only policies whose selected-whitelist list actually contains this id
                        // are rewritten and saved.
                        var wlMedia = enableDeviceControlDto.SelectedWhitelistMedia.FirstOrDefault(x => x.Id == id);
                        if (wlMedia != null)
                        {
                            // Removes every item with this id and replaces the list with a new
                            // one.
                            enableDeviceControlDto.SelectedWhitelistMedia = enableDeviceControlDto.SelectedWhitelistMedia.Where(x => x.Id != id).ToList();
                            // The settings are written back with camel-case property names,
                            // whatever casing the stored JSON used before.
                            policyProperty.Value = JsonConvert.SerializeObject(enableDeviceControlDto, new JsonSerializerSettings
                            {
                                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                            });
                            // Each changed policy is saved on its own, so an error partway through
                            // leaves the earlier policies already updated.
                            await _context.SaveChangesAsync();
                        }
                    }
                }
            }

            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return Ok();
        }


        /// <summary>
        /// Returns true if the entry exists, otherwise, false.
        /// </summary>
        /// <param name="id">The entry Id.</param>
        private bool MediaWhitelistEntryExists(Guid id)
        {
            // EF Core turns Any into an existence query, so no entity is loaded or tracked.
            return _context.UsbEntries.Any(e => e.Id == id);
        }

        #region Device Finder

        /// <summary>
        /// Anonymous callers may download the finder. The authenticated-user lookup below still
        /// runs, but the file choice depends only on the route values.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("lansaraDeviceFinder/{platform}/{bit}")]
        public async Task<IActionResult> LansaRaUsbFinder(DevicePlatform platform, string bit)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Windows callers get an executable chosen by the bit segment. Every other platform
            // gets one fixed file.
            if (platform == DevicePlatform.Windows)
            {
                // Example: bit "64" selects LansaRaDeviceFinder_64.exe on disk. The client
                // receives it as LansaRaDeviceFinder-64.exe, with a hyphen instead of the
                // underscore.
                var finderFileName = "LansaRaDeviceFinder_" + bit + ".exe";
                // The name is refused when bit holds any character that is invalid in a file name,
                // or when Path.GetFileName would strip a directory part from the built name.
                if ((bit != null && bit.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || Path.GetFileName(finderFileName) != finderFileName) return NotFound();

                // Files are served only from the host's offline-installers directory, and a
                // missing file gives 404.
                var path = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), finderFileName);
                if (!System.IO.File.Exists(path)) return NotFound();

                // FileStreamResult disposes the stream once the response has been written. Other
                // readers may open the file at the same time.
                var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                return File(fileStream, "application/x-exe", "LansaRaDeviceFinder-" + bit + ".exe");
            }
            else
            {
                // On non-Windows platforms the bit value is ignored and the extensionless binary
                // is returned as an octet stream.
                var path = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), "LansaRaDeviceFinder");
                if (!System.IO.File.Exists(path)) return NotFound();

                var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

                return File(fileStream, "application/octet-stream", "LansaRaDeviceFinder");
            }
        }
        #endregion

        #region MimeTypes
        /// <summary>
        ///  Returns a list of MimeTypes accessible to the current user
        /// </summary>
        [HttpGet("getMimeTypes")]
        public async Task<IActionResult> GetMimeTypes()
        {
            // MIME types follow the same two-way filtering as the whitelist list, but they are
            // matched on the creator instead of the owner.
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.MimeTypes);
            var query = _context.MimeTypes.ProjectTo<MimeTypesDto>(_mapper.ConfigurationProvider);

            var partnerPermittedUserIds = new List<Guid?>();
            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, this.Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (currentUser.Role != UserRole.Administrator)
                {
                    if (currentUser.Role == UserRole.Partner)
                    {
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == currentUser.Id).Select(x => x.PermittedUserId).ToList();
                        // Rows with a null creator are shared by everyone. Partners see them
                        // together with the rows of their permitted users.
                        query = query.Where(x => permittedUsers.Contains(x.CreatedByUserId) || x.CreatedByUserId == null);
                    }
                    else
                    {
                        // Ordinary users see their own MIME types plus the shared rows.
                        query = query.Where(x => x.CreatedByUserId == currentUser.Id || x.CreatedByUserId == null);
                    }
                }
            }
            else
            {
                // With a partner list, only rows created by listed users are returned. A shared
                // row passes only if the list contains null.
                query = query.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }
            var result = await DataTableQuery.ExecuteAsync(this, query, x => x);
            return this.Ok(result);
        }

        [HttpPost("newMimeTypes")]
        public async Task<IActionResult> NewMimeTypes([FromBody] MimeTypes item)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MimeTypes
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.MimeTypes, PageId.Undefined, auditLog);
            // A MIME type is a duplicate when the same string already exists among the caller's
            // own rows or the shared rows. Rows of other users do not count.
            var entry = await _context.MimeTypes.FirstOrDefaultAsync(x => x.MimeType == item.MimeType && (x.CreatedByUserId == user.Id || x.CreatedByUserId == null));
            if (entry != null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest("AlreadyExist");
            }

            // The creation time is local server time, and the creator is whatever the request body
            // supplied.
            item.CreationTime = DateTime.Now;
            _context.MimeTypes.Add(item);
            auditLog.Details = item.MimeType;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // The audit entry is created before SaveChangesAsync adds the new row to the database.
            await _context.CreateAuditLogAsync(auditLog, user);

            await _context.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Removing a MIME type first strips it from every policy's device-control settings and
        /// only then deletes the row.
        /// </summary>
        [HttpDelete("{id}/deleteMimeType")]
        public async Task<IActionResult> DeleteMimeType(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MimeTypes
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.MimeTypes, PageId.Undefined, auditLog);
            var item = await _context.MimeTypes.FindAsync(id);
            if (item == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }

            var policies = await _context.Policies.Include(x => x.PolicyProperties).ToListAsync();
            foreach (var policy in policies)
            {
                var enableDeviceControl = policy.PolicyProperties.FirstOrDefault(y => y.Name == "EnableDeviceControl");
                if (enableDeviceControl != null)
                {
                    var dcObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(enableDeviceControl.Value);
                    if (dcObj != null)
                    {
                        // Each MIME entry in the settings groups type strings under an Action, and
                        // each group is checked for the deleted string.
                        foreach (var mimeTypes in dcObj.MimeTypes)
                        {
                            var mime = mimeTypes.Types.FirstOrDefault(x => x == item.MimeType);
                            if (mime != null)
                            {
                                // When the deleted type is the group's only member, every group
                                // sharing that Action is dropped. Example: {Action A,
                                // ["image/png"]} disappears, while {Action A,
                                // ["image/png","text/plain"]} would instead become ["text/plain"].
                                if (mimeTypes.Types.Count == 1)
                                {
                                    // A new list is assigned to dcObj.MimeTypes. The running
                                    // foreach keeps enumerating the old list, so no enumeration
                                    // error occurs.
                                    dcObj.MimeTypes = dcObj.MimeTypes.Where(x => x.Action != mimeTypes.Action).ToList();
                                }
                                else
                                {
                                    mimeTypes.Types = mimeTypes.Types.Where(x => x != item.MimeType).ToList();
                                }
                                enableDeviceControl.Value = JsonConvert.SerializeObject(dcObj, new JsonSerializerSettings
                                {
                                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                                });
                                // Saved once for each matching group, so a policy with several
                                // matching groups is serialized and saved several times.
                                await _context.SaveChangesAsync();
                            }
                        }
                    }
                }
            }

            // The row is deleted after all policy rewrites have been saved.
            _context.MimeTypes.Remove(item);
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = item.MimeType;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        [HttpPut("{id}/updateMimeType")]
        public async Task<IActionResult> UpdateMimeType(Guid id, [FromBody] MimeTypes item)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MimeTypes
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            UserHelper.CheckUserPermission(_context, currentUser, PageId.MimeTypes, PageId.Undefined, auditLog);
            var entry = await _context.MimeTypes.FindAsync(id);
            if (entry == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }
            // The rename is refused when another row with the new string already exists among the
            // caller's own or the shared rows. The row being renamed is excluded.
            var checkMimeType = await _context.MimeTypes.FirstOrDefaultAsync(x => x.MimeType == item.MimeType && x.Id != id && (x.CreatedByUserId == currentUser.Id || x.CreatedByUserId == null));
            if (checkMimeType != null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return BadRequest("AlreadyExist");
            }

            // In EF Core this returns the same tracked instance as entry. Its old MimeType is
            // therefore still readable only until the change further down, which is why the
            // policies are rewritten first.
            var oldMimeType = await _context.MimeTypes.FirstOrDefaultAsync(x => x.Id == id);
            if (oldMimeType == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return BadRequest("NotFound");
            }

            var policies = await _context.Policies.Include(x => x.PolicyProperties).ToListAsync();

            foreach (var policy in policies)
            {
                var enableDeviceControl = policy.PolicyProperties.FirstOrDefault(y => y.Name == "EnableDeviceControl");
                if (enableDeviceControl != null)
                {
                    var dcObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(enableDeviceControl.Value);
                    if (dcObj != null)
                    {
                        foreach (var mimeTypes in dcObj.MimeTypes)
                        {
                            var mime = mimeTypes.Types.FirstOrDefault(x => x == oldMimeType.MimeType);
                            if (mime != null)
                            {
                                // Every occurrence of the old string in a group is replaced.
                                // Example: ["a/b","c/d"] renaming "a/b" to "x/y" becomes
                                // ["x/y","c/d"].
                                mimeTypes.Types = mimeTypes.Types.Select(x => x == oldMimeType.MimeType ? item.MimeType : x).ToList();
                                enableDeviceControl.Value = JsonConvert.SerializeObject(dcObj, new JsonSerializerSettings
                                {
                                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                                });
                                await _context.SaveChangesAsync();
                            }
                        }
                    }
                }
            }

            // The row is renamed and saved after all policy JSON already names the new type.
            entry.MimeType = item.MimeType;
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = item.MimeType;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        #endregion

        /// <summary>
        ///  Returns a list of External Media Logs accessible to the current user
        /// </summary>
        [HttpGet("getLogs")]
        public async Task<IActionResult> GetExternalMediaLogs()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ExternalMediaLog);
            // Device is included so the group filters below can reach x.Device.GroupId.
            var query = _context.ExternalMediaLogs.Include(x => x.Device).AsQueryable();


            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Here the partner list holds group ids, not user ids, and a non-empty list
                // replaces the role filter.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, this.Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (user.Role != UserRole.Administrator)
                {
                    if (user.Role == UserRole.Partner)
                    {
                        // Partners match a log either when the device's group id is among their
                        // permitted user ids or when it is one of their permitted groups.
                        var permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        query = query.Where(x => permittedUsers.Contains(x.Device.GroupId) || permittedGroupIds.Contains((Guid)x.Device.GroupId));
                    }
                    else if (user.PermittedGroups.Any())
                    {

                        var permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                        // Other non-administrators are limited to their permitted groups. If they
                        // have no permitted groups, no filter is added in this branch.
                        query = query.Where(x => permittedGroupIds.Contains((Guid)x.Device.GroupId));
                    }
                }
            }
            else
            {
                query = query.Where(x => partnerPermittedGroupIds.Contains((Guid)x.Device.GroupId));
            }

            // The projection is applied after all filters, so the DTO shape does not restrict
            // which filters can be written.
            var externalMediaLogDto = query.ProjectTo<ExternalMediaLogDto>(_mapper.ConfigurationProvider);

            var result = await DataTableQuery.ExecuteAsync(this, externalMediaLogDto, x => x);
            return this.Ok(result);

        }

        #region Media Types

        /// <summary>
        ///  Returns a list of Media Types accessible to the current user
        /// </summary>
        [HttpGet("getMediaTypes")]
        public async Task<IActionResult> GetMediaTypes()
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.MediaTypes);
            // Media types use the same creator-based visibility as MIME types: own rows and shared
            // rows with a null creator.
            var query = _context.MediaTypes.ProjectTo<MediaTypesDto>(_mapper.ConfigurationProvider);

            var partnerPermittedUserIds = new List<Guid?>();
            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, this.Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }


            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (currentUser.Role != UserRole.Administrator)
                {
                    if (currentUser.Role == UserRole.Partner)
                    {
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == currentUser.Id).Select(x => x.PermittedUserId).ToList();
                        query = query.Where(x => permittedUsers.Contains(x.CreatedByUserId) || x.CreatedByUserId == null);
                    }
                    else
                    {
                        query = query.Where(x => x.CreatedByUserId == currentUser.Id || x.CreatedByUserId == null);
                    }
                }
            }
            else
            {
                query = query.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }


            var result = await DataTableQuery.ExecuteAsync(this, query, x => x);
            return this.Ok(result);
        }

        /// <summary>
        ///  Returns a Media Type instance based on given id
        /// </summary>
        [HttpGet("{id}/getMediaType")]
        public async Task<IActionResult> GetMediaTypeEntry(Guid id)
        {
            // As with the whitelist lookup, an audit entry is written only when the id is not
            // found.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MediaTypes
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Undefined, PageId.MediaTypes);

            var entity = await _context.MediaTypes.ProjectTo<MediaTypesDto>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(x => x.Id == id);

            if (entity == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }
            else
            {
                return Ok(entity);
            }
        }


        /// <summary>
        ///  Creates a new Media Type
        /// </summary>
        [HttpPost("newMediaType")]
        public async Task<IActionResult> NewMediaType([FromBody] MediaTypeEntryDto item)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MediaTypes
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.MediaTypes, PageId.Undefined, auditLog);
            // Guid.Parse throws FormatException for a malformed ClassId. That would happen after
            // the model validation above has passed.
            var guidClassId = Guid.Parse(item.ClassId);
            // Whitespace runs collapse to single spaces and the ends are trimmed. Example: "  USB
            // Drive " becomes "USB Drive".
            var currentMediaName = System.Text.RegularExpressions.Regex.Replace(item.MediaName, @"\s+", " ").Trim();

            // A new media type clashes when either the name or the class id is already used among
            // the caller's own or the shared rows.
            var entry = await _context.MediaTypes.FirstOrDefaultAsync(x => (x.MediaName == currentMediaName || x.ClassId == guidClassId) && (x.CreatedByUserId == user.Id || x.CreatedByUserId == null));
            if (entry != null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest("AlreadyExist");
            }

            // The new row is built from the normalized name and the parsed class id only. Other
            // DTO fields are not copied.
            MediaTypes mediaType = new MediaTypes();
            mediaType.CreationTime = DateTime.Now;
            mediaType.ClassId = guidClassId;
            mediaType.MediaName = currentMediaName;

            _context.MediaTypes.Add(mediaType);
            auditLog.Details = currentMediaName;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // As for MIME types, the audit entry is created before the new row is saved.
            await _context.CreateAuditLogAsync(auditLog, user);

            await _context.SaveChangesAsync();
            return Ok();
        }

        /// <summary>
        /// Updates a media type
        /// </summary>
        /// <param name="id">The entry Id.</param>
        /// <param name="item">The entry data</param>
        [HttpPut("{id}/updateMediaType")]
        public async Task<IActionResult> UpdateMediaType(Guid id, [FromBody] MediaTypeEntryDto item)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MediaTypes
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            UserHelper.CheckUserPermission(_context, currentUser, PageId.MediaTypes, PageId.Undefined, auditLog);
            var oldMediaType = await _context.MediaTypes.FindAsync(id);
            if (oldMediaType == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }

            // The same normalization as on creation, so the duplicate check compares collapsed
            // names.
            var currentMediaName = System.Text.RegularExpressions.Regex.Replace(item.MediaName, @"\s+", " ").Trim();
            var guidClassId = Guid.Parse(item.ClassId);
            var entry = await _context.MediaTypes.FirstOrDefaultAsync(x => (x.MediaName == currentMediaName || x.ClassId == guidClassId) && (x.CreatedByUserId == currentUser.Id || x.CreatedByUserId == null));
            // A match that is the row being updated is allowed. This lets a row keep its own name
            // or class id.
            if (entry != null && !(entry.Id == oldMediaType.Id))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return BadRequest("AlreadyExist");
            }

            // Policy rewrites run only when the stored name differs from the name as sent. This
            // comparison uses the raw, uncollapsed name.
            if (oldMediaType.MediaName != item.MediaName)
            {
                var policies = await _context.Policies.Include(x => x.PolicyProperties).ToListAsync();

                foreach (var policy in policies)
                {
                    var enableDeviceControl = policy.PolicyProperties.FirstOrDefault(y => y.Name == "EnableDeviceControl");
                    if (enableDeviceControl != null)
                    {
                        var dcObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(enableDeviceControl.Value);
                        if (dcObj != null)
                        {
                            // Only the first occurrence of the old name in each policy's media
                            // type list is found and replaced.
                            var media = dcObj.MediaTypeList.FirstOrDefault(x => x == oldMediaType.MediaName);
                            if (media != null)
                            {
                                var indexId = dcObj.MediaTypeList.IndexOf(media);
                                // The policy list receives the name exactly as sent, while the row
                                // further down stores the collapsed form.
                                dcObj.MediaTypeList[indexId] = item.MediaName;
                                enableDeviceControl.Value = JsonConvert.SerializeObject(dcObj, new JsonSerializerSettings
                                {
                                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                                });
                                await _context.SaveChangesAsync();
                            }

                        }
                    }
                }

            }

            // The class id and the name are updated together and saved after all policy rewrites.
            oldMediaType.ClassId = guidClassId;
            oldMediaType.MediaName = currentMediaName;

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = currentMediaName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        /// <summary>
        /// Removes a media type
        /// </summary>
        /// <param name="id">Media type Id.</param>
        [HttpDelete("{id}/deleteMediaType")]
        public async Task<IActionResult> DeleteMediaType(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MediaTypes
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.MediaTypes, PageId.Undefined, auditLog);
            var item = await _context.MediaTypes.FindAsync(id);
            if (item == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }

            // Every policy's media type list is scanned for the name being deleted before the row
            // itself is removed.
            var policies = await _context.Policies.Include(x => x.PolicyProperties).ToListAsync();

            foreach (var policy in policies)
            {
                var enableDeviceControl = policy.PolicyProperties.FirstOrDefault(y => y.Name == "EnableDeviceControl");
                if (enableDeviceControl != null)
                {
                    var dcObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(enableDeviceControl.Value);
                    if (dcObj != null)
                    {
                        // The outer foreach only serves as a loop. The inner lookup searches the
                        // whole list, and the break after RemoveAt stops enumeration of the list
                        // that was just changed.
                        foreach (var media in dcObj.MediaTypeList)
                        {
                            var media2 = dcObj.MediaTypeList.FirstOrDefault(x => x == item.MediaName);
                            if (media2 != null)
                            {
                                int indexId = dcObj.MediaTypeList.IndexOf(media2);
                                // Only one occurrence per policy is removed. Further copies of the
                                // same name stay in that policy.
                                dcObj.MediaTypeList.RemoveAt(indexId);
                                enableDeviceControl.Value = JsonConvert.SerializeObject(dcObj, new JsonSerializerSettings
                                {
                                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                                });
                                await _context.SaveChangesAsync();
                                break;
                            }
                        }
                    }
                }
            }

            // The row is deleted once every policy has dropped its reference.
            _context.MediaTypes.Remove(item);
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = item.MediaName;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        #endregion

        #region Media Permission
        /// <summary>
        ///  Returns a list of External Media Permissions accessible to the current user
        /// </summary>
        [HttpGet("getPermissions")]
        public async Task<IActionResult> GetExternalMediaPermissions()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ExternalMediaPermission);
            // Device and User are included so the group filters and the DTO projection can read
            // them.
            var query = _context.ExternalMediaPermissions
            .Include(x => x.Device)
            .Include(x => x.User)
            .AsQueryable();

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, this.Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            // Same group-based filtering as the media logs: a partner list first, otherwise role
            // and permitted groups.
            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                if (user.Role != UserRole.Administrator)
                {
                    if (user.Role == UserRole.Partner)
                    {
                        var permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                        var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                        query = query.Where(x => permittedUsers.Contains(x.Device.GroupId) || permittedGroupIds.Contains((Guid)x.Device.GroupId));
                    }
                    else if (user.PermittedGroups.Any())
                    {

                        var permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                        query = query.Where(x => permittedGroupIds.Contains((Guid)x.Device.GroupId));
                    }
                }
            }
            else
            {
                query = query.Where(x => partnerPermittedGroupIds.Contains((Guid)x.Device.GroupId));
            }

            var externalMediaPermissionDto = query.ProjectTo<ExternalMediaPermissionDto>(_mapper.ConfigurationProvider);

            var result = await DataTableQuery.ExecuteAsync(this, externalMediaPermissionDto, x => x);
            return this.Ok(result);
        }

        /// <summary>
        /// Updates a media permission
        /// </summary>
        /// <param name="id">The entry Id.</param>
        /// <param name="permission">The entry data</param>
        [HttpPut("{id}/updateMediaPermission")]
        public async Task<IActionResult> UpdateMediaPermission(Guid id, [FromBody] MediaPermissionEntryDto permission)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Modify,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.MediaPermissions
            };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            }

            // Only administrators may decide on a permission. Any other user gets 400 without an
            // audit entry.
            if (currentUser.Role != UserRole.Administrator)
            {
                return BadRequest();
            }
            var mediaPermission = await _context.ExternalMediaPermissions.FindAsync(id);
            if (mediaPermission == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return NotFound();
            }
            // The permission's UserId is replaced by the deciding administrator's id.
            mediaPermission.UserId = currentUser.Id;
            mediaPermission.Status = permission.Status;
            mediaPermission.AdminMessage = permission.AdminMessage;
            mediaPermission.AuthorizationPeriod = permission.AuthorizationPeriod;
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // Example: drive serial "S9" with status value X is logged as "S9|X".
            auditLog.Details = $"{mediaPermission.DriveSerialNumber}|{permission.Status}";
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }

        #endregion

        /// <summary>
        /// Imports whitelist entries from JSON text. Every row gets the single authorization period
        /// sent with the request, and rows that clash are skipped, not rejected.
        /// </summary>
        [HttpPost("import")]
        public async Task<IActionResult> Import([FromBody] ImportTextBlackWhiteListDto importValue)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Import,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.ExternalMediaWhiteList, PageId.Undefined, auditLog);

            // Empty file text is refused with 400 before any parsing is attempted.
            if (string.IsNullOrEmpty(importValue.FileText))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return this.BadRequest();
            }

            try
            {
                // A JSON array of whitelist DTOs is expected. The literal "null" deserializes to
                // null and is refused below.
                var entities = JsonConvert.DeserializeObject<List<UsbWhitelistDto>>(importValue.FileText);
                if (entities == null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return this.BadRequest();
                };

                var usbWhitelistQuery = _context.UsbEntries.AsQueryable();
                var usbBlackListQuery = _context.UsbBlacklistEntries.AsQueryable();
                var items = new List<MediaWhitelistEntry>();
                // A snapshot of all stored whitelist rows is taken in memory before the loop. Rows
                // imported in this same request are not compared with each other.
                var usbWhiteListSerialNumberQuery = (await _context.UsbEntries.ToListAsync()).AsQueryable();

                // Anonymous types compare by value, so file rows that agree in every listed
                // property collapse into one. A difference in any one field, such as Description,
                // keeps both.
                var entryNames = entities.Select(prop => new { prop.Description, prop.ControlType, prop.SerialNumber, prop.Vendor, prop.Model, prop.IsAuthorizationPeriodEnable, prop.IsAllDay, prop.StartHour, prop.StartMinute, prop.EndHour, prop.EndMinute }).Distinct();
                foreach (var value in entryNames)
                {
                    // Set by a clash with either the whitelist or the blacklist, and any clash
                    // skips the row.
                    var hasWhiteItemFound = false;
                    if (value.ControlType == ExternalMediaControlType.SerialNumber)
                    {
                        // A serial-number row whose SerialNumber is null throws here, and the
                        // catch below turns the whole import into 400.
                        var serialNumber = value.SerialNumber.Split(',');

                        var checkWhiteList = usbWhiteListSerialNumberQuery.Where(x => x.ControlType == value.ControlType && x.CreatedByUserId == user.Id).ToList();
                        if (checkWhiteList.Any())
                        {
                            foreach (var item in checkWhiteList)
                            {
                                var serialNumberSplit = item.SerialNumber.Split(',');
                                foreach (var serial in serialNumberSplit)
                                {
                                    if (serialNumber.Any(x => x.Equals(serial)))
                                    {
                                        hasWhiteItemFound = true;
                                        // This break leaves only the innermost loop. Later stored
                                        // entries are still scanned, but the flag cannot be reset.
                                        break;
                                    }
                                }
                            }
                        }

                        if (usbBlackListQuery != null)
                        {
                            var checkBlackList = usbBlackListQuery.Where(x => x.ControlType == value.ControlType && x.CreatedByUserId == user.Id).ToList();
                            if (checkBlackList != null)
                            {
                                foreach (var item in checkBlackList)
                                {
                                    var serialNumberSplit = item.SerialNumber.Split(',');
                                    foreach (var serial in serialNumberSplit)
                                    {
                                        if (serialNumber.Any(x => x.Equals(serial)))
                                        {
                                            hasWhiteItemFound = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (value.ControlType == ExternalMediaControlType.VendorAndModel)
                    {
                        if (usbWhitelistQuery != null)
                        {
                            var checkWhiteList = usbWhitelistQuery.FirstOrDefault(x => x.Vendor == value.Vendor && x.Model == value.Model && x.CreatedByUserId == user.Id);

                            if (checkWhiteList != null)
                            {
                                hasWhiteItemFound = true;
                            }
                        }

                        // The blacklist is queried only when the whitelist check found no clash.
                        if (usbBlackListQuery != null && !hasWhiteItemFound)
                        {
                            var checkBlackList = usbBlackListQuery.FirstOrDefault(x => x.Vendor == value.Vendor && x.Model == value.Model && x.CreatedByUserId == user.Id);
                            if (checkBlackList != null)
                            {
                                hasWhiteItemFound = true;
                            }
                        }
                    }

                    if (!hasWhiteItemFound)
                    {
                        // A row is imported only if it carries a serial list in serial mode, or
                        // both vendor and model in vendor-and-model mode. Rows of other control
                        // types are dropped.
                        if ((value.ControlType == ExternalMediaControlType.SerialNumber && !value.SerialNumber.IsNullOrEmpty()) || (value.ControlType == ExternalMediaControlType.VendorAndModel && !value.Vendor.IsNullOrEmpty() && !value.Model.IsNullOrEmpty()))
                        {
                            var arbitrary = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Local);

                            // The time settings of each file row are ignored. The hours and days
                            // from importValue.AuthPeriod are converted from local to UTC as in
                            // the create action.
                            UsbWhitelistDto dto = new()
                            {
                                Id = Guid.NewGuid(),
                                Description = value.Description,
                                ControlType = value.ControlType,
                                SerialNumber = value.SerialNumber,
                                Vendor = value.Vendor ?? "",
                                Model = value.Model ?? "",
                                IsAuthorizationPeriodEnable = importValue.AuthPeriod.IsAuthorizationPeriodEnable,
                                SumOfDayIds = importValue.AuthPeriod.SumOfDayIds,
                                IsAllDay = importValue.AuthPeriod.IsAllDay,
                                StartHour = arbitrary.AddHours(int.Parse(importValue.AuthPeriod.StartHour.ToString())).ToUniversalTime().Hour,
                                StartMinute = importValue.AuthPeriod.StartMinute,
                                EndHour = arbitrary.AddHours(int.Parse(importValue.AuthPeriod.EndHour.ToString())).ToUniversalTime().Hour,
                                EndMinute = importValue.AuthPeriod.EndMinute
                            };
                            var item = ObjectMapper.Map<MediaWhitelistEntry>(dto);
                            // Imported rows are owned by the importing user.
                            item.UserId = user.Id;
                            items.Add(item);
                        }
                    }
                }

                // When every row was skipped, nothing is saved and the request ends with 404.
                if (!items.Any())
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                    await _context.CreateAuditLogAsync(auditLog, user);

                    return this.NotFound();
                }

                // All new rows are added and saved in one call, so the batch is stored or fails as
                // a whole.
                await _context.UsbEntries.AddRangeAsync(items);
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // Any failure inside the import, including JSON errors, is audited and answered
                // with 400 without details.
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return this.BadRequest();
            }

            // On success the audit entry records the uploaded file name.
            auditLog.Details = importValue.FileName;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return this.Ok();
        }

        #region ExportItemList
        /// <summary>
        /// Exports the selected whitelist entries as JSON through ItemListHelper and returns the
        /// generated file name instead of the file.
        /// </summary>
        [HttpPost("export")]
        public async Task<IActionResult> ExportFileWhiteList([FromBody] List<string> selectedValues)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Export,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.ExternalMediaWhiteList, PageId.Undefined, auditLog);

            Guid objGuid = Guid.Empty;
            // Each selected value goes through Guid.Parse, which throws FormatException for a
            // malformed id. The resulting list becomes an IN filter.
            var values = selectedValues.Select(x => objGuid = Guid.Parse(x)).ToList();

            // Null serials, vendors and models are exported as empty strings. Hours are written in
            // their stored UTC form, without the local conversion that the single-entry read
            // applies.
            var entities = await _context.UsbEntries
            .Where(x => values.Contains(x.Id))
            .Select(x => new UsbWhitelistDto
            {
                Description = x.Description,
                UserName = x.User.Name,
                ControlType = x.ControlType,
                SerialNumber = x.SerialNumber ?? "",
                Vendor = x.Vendor ?? "",
                Model = x.Model ?? "",
                IsAuthorizationPeriodEnable = x.IsAuthorizationPeriodEnable,
                SumOfDayIds = x.SumOfDayIds,
                IsAllDay = x.IsAllDay,
                StartHour = x.StartHour,
                StartMinute = x.StartMinute,
                EndHour = x.EndHour,
                EndMinute = x.EndMinute,
            }).ToListAsync();

            // If none of the ids match, the empty export is audited and refused with 400.
            if (!entities.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }

            // The same value-based Distinct as on import, here also keyed on UserName, so
            // duplicate rows appear once in the file.
            var serializeElementValues = entities.Select(prop => new { prop.Description, prop.UserName, prop.ControlType, prop.SerialNumber, prop.Vendor, prop.Model, prop.IsAuthorizationPeriodEnable, prop.IsAllDay, prop.StartHour, prop.StartMinute, prop.EndHour, prop.EndMinute }).Distinct();

            // Reference loops are ignored during serialization. The exported shape is fixed by the
            // anonymous projection above.
            var elementList = JsonConvert.SerializeObject(serializeElementValues, new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });
            // The success path writes no audit entry here. The download action records the Export
            // action when a file is fetched.
            var filename = ItemListHelper.ExportItemList(ItemListType.ExternalMediaWhitelist, elementList, "WhiteList");
            return Ok(new { filename });
        }

        [HttpGet("download/{fileName}")]
        public async Task<IActionResult> DownloadWhitelist(string fileName)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Export,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.ExternalMediaWhitelist
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            HttpContext httpContext = HttpContext;

            // File lookup and response construction are left to ItemListHelper. A null result
            // means the file was not served and gives 400.
            var result = ItemListHelper.DownloadExportedItem(fileName, httpContext);
            if (result == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);

                return BadRequest();
            }

            // The audit detail is the requested file name exactly as passed in the route.
            auditLog.Details = fileName;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return result;
        }

        #endregion
    }



}
