/*
 * Serves an authenticated, rate-limited HTTP API for a blacklist of external USB media: listing,
 * single lookup, edit, create, JSON import, export to a file, download and delete. Every action
 * first resolves the caller through the shared database context, and all but the download check
 * page permission through UserHelper before touching data. Reads, edits and deletes narrow entries
 * through VisibleEntries, which filters by role and by partner scope. Create, edit and import
 * refuse a serial number or vendor-model pair that the same user already has in this blacklist or
 * in the separate whitelist table. Delete also strips the removed entry from any policy's stored
 * device-control settings. Create, edit, import and delete write an AuditLog whose severity marks
 * success, rejection or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Valvarel.RemoteAdministrator.Controllers;

[ApiExplorerSettings(IgnoreApi = true)]
[Authorize]
[Route("api/usbs/blacklist")]
[EnableRateLimiting("default")]
public class ExternalBlacklistController(
    ValvarelDbContext context,
    IMapper mapper,
    HandleExceededInputControlHelper inputControlHelper
) : Controller
{
    /// <summary>
    /// One context serves each request. Every action reads and writes through it, and audit records
    /// are written through its CreateAuditLogAsync extension.
    /// </summary>
    private readonly ValvarelDbContext _context = context;
    private readonly IMapper _mapper = mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper = inputControlHelper;

    /// <summary>
    /// The entries the user may see: a partner's permitted users' entries when the request names
    /// them, otherwise all for an administrator, the permitted users' for a partner and the user's
    /// own for anyone else, without the built-in account's entries unless the user is that account.
    /// </summary>
    private IQueryable<UsbBlacklistDto> VisibleEntries(User user, List<Guid?> partnerPermittedUserIds)
    {
        // ProjectTo keeps the projection on the query side. Each filter added below is composed
        // into the database query, and nothing runs until the caller enumerates or awaits the
        // result.
        var query = _context.UsbBlacklistEntries.ProjectTo<UsbBlacklistDto>(_mapper.ConfigurationProvider);

        // An empty list is treated the same as null. Callers that pass null, such as edit and
        // delete, therefore always get the role-based filter.
        if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
        {
            if (user.Role != UserRole.Administrator)
            {
                if (user.Role == UserRole.Partner)
                {
                    // ToList runs this query at once. The partner's permitted ids are fetched
                    // separately and then used as a constant list inside the entries filter.
                    var permittedUsers = _context.PermittedUsers
                        .Where(x => x.UserId == user.Id)
                        .Select(x => x.PermittedUserId)
                        .ToList();
                    // Entries whose UserId is not among the permitted ids are hidden. That
                    // includes the partner's own entries unless the partner appears in its own
                    // permitted list.
                    query = query.Where(x => permittedUsers.Contains(x.UserId));
                }
                else
                {
                    // Any role other than administrator or partner sees only the entries whose
                    // UserId is its own.
                    query = query.Where(x => x.UserId == user.Id);
                }
            }

            // This applies to administrators too. The caller's name is compared in memory with
            // string.Equals, which is ordinal and case-sensitive, so only that exact account keeps
            // the built-in account's entries.
            if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
            {
                query = query.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
            }
        }
        else
        {
            // With an explicit partner scope, only membership in the given ids matters. Neither
            // the role checks nor the built-in-account filter apply on this branch.
            query = query.Where(x => partnerPermittedUserIds.Contains(x.UserId));
        }

        return query;
    }

    [HttpGet]
    public async Task<IActionResult> GetUsbBlacklistEntries()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        // The GET actions pass the page in the second PageId slot. The other actions pass it in
        // the first slot and also hand over their audit record.
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ExternalMediaBlackList);

        var partnerPermittedUserIds = new List<Guid?>();
        try
        {
            // Any exception from the helper, including a failed cast of its result, becomes a 400
            // carrying the exception message. A null result passes through and is treated as no
            // partner scope.
            partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }

        var query = VisibleEntries(user, partnerPermittedUserIds);

        // A missing query parameter yields an empty string, which bool.Parse rejects with a
        // FormatException outside any try. Clients must therefore send both flags as true or
        // false, in any letter case.
        var isDialog = bool.Parse(Request.Query["isDialog"].ToString());
        var isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());

        // In the dialog's just-added view, the visible set is cut further to entries the caller
        // owns. For example, a partner then sees only its own entries, and only if they were
        // visible in the first place.
        if (isDialog && isJustAddedItems)
        {
            query = query.Where(x => x.UserId == user.Id);
        }

        // The identity selector hands the filtered UsbBlacklistDto rows to DataTableQuery
        // unchanged.
        var result = await DataTableQuery.ExecuteAsync(this, query, x => x);

        return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetMediaBlacklistEntry(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ExternalMediaBlackList);

        var partnerPermittedUserIds = new List<Guid?>();
        try
        {
            partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }

        var query = VisibleEntries(user, partnerPermittedUserIds);

        // Searching through the visible query makes an entry outside the caller's scope
        // indistinguishable from a missing one: both answer 404.
        var usbEntry = await query.FirstOrDefaultAsync(x => x.Id == id);

        if (usbEntry == null) return NotFound();

        return Ok(usbEntry);
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> PutMediaBlacklistEntry(Guid id, [FromBody] MediaBlacklistEntry usbEntry)
    {
        // The audit record is built before validation so that the input-control helper, the
        // permission check and every rejection branch below can log through the same record.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Modify,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ExternalMediaBlacklist
        };

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid)
        {
            // Invalid input never reaches the permission check. HandleAsync decides the response
            // and receives the audit record and caller.
            var result = await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);
            return result;
        }

        UserHelper.CheckUserPermission(_context, currentUser, PageId.ExternalMediaBlackList, PageId.Undefined, auditLog);

        // The entity is loaded by the body's Id. The route id is compared with it only after the
        // duplicate checks.
        var usbEntryInDb = await _context.UsbBlacklistEntries.FindAsync(usbEntry.Id);
        // FindAsync gives a tracked entity. The VisibleEntries check with no partner scope then
        // turns an entry outside the caller's role scope into a 404 rather than a 403.
        if (usbEntryInDb == null || !await VisibleEntries(currentUser, null).AnyAsync(x => x.Id == usbEntry.Id))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // Neither query runs yet. The whitelist comes from the UsbEntries table, and each check
        // below materializes its own filtered slice.
        var usbBlackList = _context.UsbBlacklistEntries.AsQueryable();
        var usbWhiteList = _context.UsbEntries.AsQueryable();

        if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
        {
            // One entry may hold several comma-separated serials, and a clash on any single one
            // rejects the edit. SerialNumber must be non-null for this control type. Split keeps
            // spaces, so "A, B" yields "A" and " B", and " B" does not match a stored "B".
            var serialNumbers = usbEntry.SerialNumber.Split(',');

            // The entry being edited is excluded, so resaving its own serials is not a clash. Only
            // entries created by the caller are compared, so the same serial held by another user
            // is allowed.
            var blackListEntries = usbBlackList
                .Where(x => x.Id != usbEntry.Id && x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id)
                .ToList();
            if (blackListEntries != null)
            {
                foreach (var blackListItem in blackListEntries)
                {
                    var sNumbers = blackListItem.SerialNumber.Split(',');
                    foreach (var serialNumber in sNumbers)
                        if (serialNumbers.Any(x => x.Equals(serialNumber)))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, currentUser);
                            return BadRequest("AlreadyExist");
                        }
                }
            }

            // This is the same per-serial comparison against the caller's own whitelist entries of
            // this control type. A hit answers FoundItemFromWhiteList instead of AlreadyExist.
            if (usbWhiteList != null)
            {
                var whiteListEntries =
                    usbWhiteList.Where(x => x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
                if (whiteListEntries != null)
                {
                    foreach (var whiteListItem in whiteListEntries)
                    {
                        var sNumbers = whiteListItem.SerialNumber.Split(',');
                        foreach (var serialNumber in sNumbers)
                            if (serialNumbers.Any(x => x.Equals(serialNumber)))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, currentUser);
                                return BadRequest("FoundItemFromWhiteList");
                            }
                    }
                }
            }
        }
        else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
        {
            // Vendor and model must both match an existing entry of the caller's, other than the
            // entry being edited, for the edit to be rejected. A clash on only one of the two
            // fields is allowed.
            var usbInDb = usbBlackList.FirstOrDefault(x =>
                x.Id != usbEntry.Id && x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
            if (usbInDb != null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return BadRequest("AlreadyExist");
            }

            if (usbWhiteList != null)
            {
                // No Id exclusion is needed here because the whitelist is a different table.
                var usbWhiteListInDb =
                    usbWhiteList.FirstOrDefault(x => x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                if (usbWhiteListInDb != null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return BadRequest("FoundItemFromWhiteList");
                }
            }
        }

        // Only the editable fields are copied onto the tracked entity. UserId and CreatedByUserId
        // keep their stored values.
        usbEntryInDb.Description = usbEntry.Description;
        usbEntryInDb.ControlType = usbEntry.ControlType;
        usbEntryInDb.SerialNumber = usbEntry.SerialNumber;
        usbEntryInDb.Vendor = usbEntry.Vendor;
        usbEntryInDb.Model = usbEntry.Model;

        // The route id must equal the body Id; when they differ the answer is 400.
        if (id != usbEntry.Id)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return BadRequest();
        }

        // Update marks every column of the tracked entity as modified, so the save writes all of
        // them.
        _context.UsbBlacklistEntries.Update(usbEntryInDb);

        try
        {
            await _context.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // After a concurrency conflict the row is checked again. If it was deleted in the
            // meantime the answer is 404 with a localized message; otherwise an Error audit is
            // written and the exception is rethrown.
            if (!MediaBlacklistEntryExists(id))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
                return NotFound(ExceptionHandler.GetExceptionMessage(ex, currentUser.Culture.GetLanguageEnum()));
            }

            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            auditLog.Details = ExceptionHandler.GetExceptionMessage(ex);
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            ExceptionHandler.GetExceptionMessage(ex, currentUser.Culture.GetLanguageEnum());
            throw;
        }

        // Details records what was blocked: the serial list, or vendor and model joined by a
        // hyphen. For example, vendor "V1" and model "M2" give "V1-M2". With only one of the two
        // set, that one is used, and with neither, Details stays unset.
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
        {
            auditLog.Details = usbEntry.SerialNumber;
        }
        else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
        {
            if (usbEntry.Vendor != null && usbEntry.Model != null)
                auditLog.Details = usbEntry.Vendor + "-" + usbEntry.Model;
            else if (usbEntry.Vendor == null && usbEntry.Model != null)
                auditLog.Details = usbEntry.Model;
            else if (usbEntry.Vendor != null && usbEntry.Model == null) auditLog.Details = usbEntry.Vendor;
        }

        await _context.CreateAuditLogAsync(auditLog, currentUser);
        return NoContent();
    }

    [HttpPost]
    public async Task<IActionResult> PostMediaBlacklistEntry([FromBody] MediaBlacklistEntry usbEntry)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ExternalMediaBlacklist
        };

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        // As in the edit, invalid input is answered by the helper before any permission check.
        if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog, currentUser);

        UserHelper.CheckUserPermission(_context, currentUser, PageId.ExternalMediaBlackList, PageId.Undefined, auditLog);

        var usbBlackList = _context.UsbBlacklistEntries.AsQueryable();
        var usbWhiteList = _context.UsbEntries.AsQueryable();
        if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
        {
            var serialNumbers = usbEntry.SerialNumber.Split(',');

            // A new entry has no Id to exclude, so every serial-number entry the caller created is
            // compared, using the same comma-split matching as the edit.
            var blackListEntries = usbBlackList.Where(x => x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
            if (blackListEntries != null)
            {
                foreach (var blackListItem in blackListEntries)
                {
                    var sNumbers = blackListItem.SerialNumber.Split(',');
                    foreach (var serialNumber in sNumbers)
                        if (serialNumbers.Any(x => x.Equals(serialNumber)))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, currentUser);
                            return BadRequest("AlreadyExist");
                        }
                }
            }

            if (usbWhiteList != null)
            {
                var whiteListEntries =
                    usbWhiteList.Where(x => x.ControlType == usbEntry.ControlType && x.CreatedByUserId == currentUser.Id).ToList();
                if (whiteListEntries != null)
                {
                    foreach (var whiteListItem in whiteListEntries)
                    {
                        var sNumbers = whiteListItem.SerialNumber.Split(',');
                        foreach (var serialNumber in sNumbers)
                            if (serialNumbers.Any(x => x.Equals(serialNumber)))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, currentUser);
                                return BadRequest("FoundItemFromWhiteList");
                            }
                    }
                }
            }
        }
        else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
        {
            if (usbBlackList != null)
            {
                // A clash needs an exact match on both Vendor and Model among the caller's own
                // entries.
                var usbBlackListInDb =
                    usbBlackList.FirstOrDefault(x => x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                if (usbBlackListInDb != null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return BadRequest("AlreadyExist");
                }
            }

            if (usbWhiteList != null)
            {
                var usbWhiteListInDb =
                    usbWhiteList.FirstOrDefault(x => x.Vendor == usbEntry.Vendor && x.Model == usbEntry.Model && x.CreatedByUserId == currentUser.Id);
                if (usbWhiteListInDb != null)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);
                    return BadRequest("FoundItemFromWhiteList");
                }
            }
        }

        // Owner, creator and timestamps are set on the server, overwriting whatever the body sent.
        // One UtcNow value is used for both timestamps, so they start equal.
        usbEntry.UserId = currentUser.Id;
        usbEntry.CreatedByUserId = currentUser.Id;
        var now = DateTime.UtcNow;
        usbEntry.CreationTime = now;
        usbEntry.ModificationTime = now;

        _context.UsbBlacklistEntries.Add(usbEntry);
        await _context.SaveChangesAsync();

        // Details follows the same rule as in the edit, but only after the insert has been saved.
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
        {
            auditLog.Details = usbEntry.SerialNumber;
        }
        else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
        {
            if (usbEntry.Vendor != null && usbEntry.Model != null)
                auditLog.Details = usbEntry.Vendor + "-" + usbEntry.Model;
            else if (usbEntry.Vendor == null && usbEntry.Model != null)
                auditLog.Details = usbEntry.Model;
            else if (usbEntry.Vendor != null && usbEntry.Model == null) auditLog.Details = usbEntry.Vendor;
        }

        await _context.CreateAuditLogAsync(auditLog, currentUser);
        return Ok();
    }

    [HttpPost("import")]
    public async Task<IActionResult> Import([FromBody] ImportTextBlackWhiteListDto importValue)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Import,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ExternalMediaBlacklist
        };
        var user = await this.FindAuthenticatedUserAsync(_context);
        if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        UserHelper.CheckUserPermission(_context, user, PageId.ExternalMediaBlackList, PageId.Undefined, auditLog);

        // An empty or missing upload is rejected before any parsing.
        if (string.IsNullOrEmpty(importValue.FileText))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // Any failure inside this block answers 400 with a Warning audit instead of propagating.
        // That includes malformed JSON, a null SerialNumber on a serial-number row, or a database
        // error.
        try
        {
            // FileText must be a JSON array of UsbBlacklistDto. The JSON literal null deserializes
            // to null and is rejected.
            var blackListItemsToImport = JsonConvert.DeserializeObject<List<UsbBlacklistDto>>(importValue.FileText);
            if (blackListItemsToImport == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            var usbBlackList = _context.UsbBlacklistEntries.AsQueryable();
            var usbWhiteList = _context.UsbEntries.AsQueryable();

            var blackListEntriesToAdd = new List<MediaBlacklistEntry>();
            var currentBlacklists = await _context.UsbBlacklistEntries.ToListAsync();
            // Distinct on an anonymous type compares all five fields by value. Rows that differ
            // only in fields left out here, such as Id or UserName, collapse into one; for
            // example, two identical rows from different users import once.
            var uniqueValuesToImport = blackListItemsToImport.Select(prop =>
                new
                {
                    prop.Description,
                    prop.ControlType,
                    prop.SerialNumber,
                    prop.Vendor,
                    prop.Model
                }).Distinct();
            // Each distinct row is checked only against stored data, not against rows accepted
            // earlier in this import. Two rows sharing a serial but with different descriptions
            // are therefore both added.
            foreach (var value in uniqueValuesToImport)
            {
                var isExistedInDb = false;

                if (value.ControlType == ExternalMediaControlType.SerialNumber)
                {
                    var serialNumbers = value.SerialNumber.Split(',');

                    // Both lists are queried again from the database for every imported row.
                    var blackListEntries = usbBlackList
                        .Where(x => x.ControlType == value.ControlType && x.CreatedByUserId == user.Id)
                        .ToList();
                    if (blackListEntries.Any())
                    {
                        foreach (var blackListItem in blackListEntries)
                        {
                            var sNumbers = blackListItem.SerialNumber.Split(',');
                            foreach (var serialNumber in sNumbers)
                                if (serialNumbers.Any(x => x.Equals(serialNumber)))
                                {
                                    // The break leaves only the loop over one stored entry's
                                    // serials. The outer loop continues, but the flag, once set,
                                    // stays true and the row is skipped.
                                    isExistedInDb = true;
                                    break;
                                }
                        }
                    }

                    // The whitelist is consulted only when the blacklist held no clash.
                    if (usbWhiteList != null && !isExistedInDb)
                    {
                        var whiteListEntries =
                            usbWhiteList.Where(x => x.ControlType == value.ControlType && x.CreatedByUserId == user.Id).ToList();
                        if (whiteListEntries != null)
                        {
                            foreach (var whiteListItem in whiteListEntries)
                            {
                                var sNumbers = whiteListItem.SerialNumber.Split(',');
                                foreach (var serialNumber in sNumbers)
                                    if (serialNumbers.Any(x => x.Equals(serialNumber)))
                                    {
                                        isExistedInDb = true;
                                        break;
                                    }
                            }
                        }
                    }
                }
                else if (value.ControlType == ExternalMediaControlType.VendorAndModel)
                {
                    if (usbBlackList != null)
                    {
                        // As in create, a clash requires both Vendor and Model to match among the
                        // caller's own entries.
                        var usbBlackListInDb =
                            usbBlackList.FirstOrDefault(x =>
                                x.Vendor == value.Vendor && x.Model == value.Model && x.CreatedByUserId == user.Id);
                        if (usbBlackListInDb != null)
                        {
                            isExistedInDb = true;
                        }
                    }

                    if (usbWhiteList != null && !isExistedInDb)
                    {
                        var usbWhiteListInDb =
                            usbWhiteList.FirstOrDefault(x =>
                                x.Vendor == value.Vendor && x.Model == value.Model && x.CreatedByUserId == user.Id);
                        if (usbWhiteListInDb != null)
                        {
                            isExistedInDb = true;
                        }
                    }
                }

                // A row is added only if it clashes with nothing, has a known control type, and
                // carries its key fields: a non-empty serial for serial control, or both vendor
                // and model for vendor-and-model control. Because && binds tighter than ||, each
                // control type is paired with its own field test.
                if (!isExistedInDb && value.ControlType
                    != ExternalMediaControlType.Undefined)
                    if (value.ControlType == ExternalMediaControlType.SerialNumber && !value.SerialNumber.IsNullOrEmpty() ||
                        value.ControlType == ExternalMediaControlType.VendorAndModel && !value.Vendor.IsNullOrEmpty() && !value.Model.IsNullOrEmpty())
                    {
                        // Each accepted row gets a fresh Id, and a null Vendor or Model becomes an
                        // empty string. After ObjectMapper turns the DTO into an entity, only
                        // UserId is set to the importer.
                        var blackListEntry = new UsbBlacklistDto
                        {
                            Id = Guid.NewGuid(),
                            Description = value.Description,
                            ControlType = value.ControlType,
                            SerialNumber = value.SerialNumber,
                            Vendor = value.Vendor ?? "",
                            Model = value.Model ?? ""
                        };
                        var blacklistEntity = ObjectMapper.Map<MediaBlacklistEntry>(blackListEntry);
                        blacklistEntity.UserId = user.Id;
                        blackListEntriesToAdd.Add(blacklistEntity);
                    }
            }

            // When every row was a clash or incomplete, nothing is saved and the answer is 404.
            if (!blackListEntriesToAdd.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // All accepted rows are inserted together by one SaveChangesAsync.
            await _context.UsbBlacklistEntries.AddRangeAsync(blackListEntriesToAdd);
            await _context.SaveChangesAsync();
        }
        catch (Exception)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // The success audit records the uploaded file's name.
        auditLog.Details = importValue.FileName;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok();
    }

    [HttpPost("export")]
    public async Task<IActionResult> ExportFileBlackList([FromBody] List<string> selectedValues)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Export,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ExternalMediaBlacklist
        };
        var user = await this.FindAuthenticatedUserAsync(_context);

        UserHelper.CheckUserPermission(_context, user, PageId.ExternalMediaBlackList, PageId.Undefined, auditLog);

        var objGuid = Guid.Empty;
        // Each selected value must parse as a Guid. A malformed one throws FormatException outside
        // any try, so the request fails instead of answering 400.
        var values = selectedValues.Select(x => objGuid = Guid.Parse(x)).ToList();

        // The projection reads the owner's Name through the navigation and turns null key fields
        // into empty strings. Id is not part of the exported rows, so a later import assigns new
        // ones.
        var items = await _context.UsbBlacklistEntries.Where(x => values.Contains(x.Id))
            .Select(x => new UsbBlacklistDto
            {
                Description = x.Description,
                UserName = x.User.Name,
                ControlType = x.ControlType,
                SerialNumber = x.SerialNumber ?? "",
                Vendor = x.Vendor ?? "",
                Model = x.Model ?? ""
            }).ToListAsync();

        // When none of the ids match a stored entry, the result is 400 with a Warning audit.
        if (!items.Any())
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // Distinct over all six fields drops identical rows. For example, the same serial entered
        // twice with the same description by one user is exported once.
        var uniqueValues = items.Select(prop =>
                new
                {
                    prop.Description,
                    prop.UserName,
                    prop.ControlType,
                    prop.SerialNumber,
                    prop.Vendor,
                    prop.Model
                })
            .Distinct();

        var serializedValues =
            JsonConvert.SerializeObject(uniqueValues,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

        // ItemListHelper stores the JSON and returns a file name, which the client later passes to
        // the download action.
        var fileName =
            ItemListHelper.ExportItemList(ItemListType.ExternalMediaBlacklist, serializedValues, "BlackList");

        // No success audit is written here; the download action logs an Export when the file is
        // fetched.
        return Ok(new
        {
            FileName = fileName
        });
    }

    [HttpGet("download/{fileName}")]
    public async Task<IActionResult> DownloadBlacklist(string fileName)
    {
        // This uses the same Export action type as the export request, so both steps appear under
        // one kind of audit entry.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Export,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ExternalMediaBlacklist
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        // The file name comes straight from the route and is handed to ItemListHelper together
        // with the HttpContext. A null result is answered with 400 and a Warning audit.
        var result = ItemListHelper.DownloadExportedItem(fileName, HttpContext);
        if (result == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        auditLog.Details = fileName;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);
        return result;
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteMediaBlacklistEntry(Guid id)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ExternalMediaBlacklist
        };

        var currentUser = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, currentUser, PageId.ExternalMediaBlackList, PageId.Undefined, auditLog);

        // This applies the same scope rule as the edit: an entry outside the caller's role scope
        // answers 404, like a missing one.
        var usbEntry = await _context.UsbBlacklistEntries.FindAsync(id);
        if (usbEntry == null || !await VisibleEntries(currentUser, null).AnyAsync(x => x.Id == id))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, currentUser);
            return NotFound();
        }

        // The row is removed and saved before any policy is touched, so the entry stays deleted
        // even if a later policy update throws.
        _context.UsbBlacklistEntries.Remove(usbEntry);
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;

        // Details is read from the removed entity's in-memory values, which are still available
        // after Remove.
        if (usbEntry.ControlType == ExternalMediaControlType.SerialNumber)
        {
            auditLog.Details = usbEntry.SerialNumber;
        }
        else if (usbEntry.ControlType == ExternalMediaControlType.VendorAndModel)
        {
            if (usbEntry.Vendor != null && usbEntry.Model != null)
                auditLog.Details = usbEntry.Vendor + "-" + usbEntry.Model;
            else if (usbEntry.Vendor == null && usbEntry.Model != null)
                auditLog.Details = usbEntry.Model;
            else if (usbEntry.Vendor != null && usbEntry.Model == null) auditLog.Details = usbEntry.Vendor;
        }


        // Every policy is loaded with its properties. Each policy whose device-control setting
        // lists the deleted id has that JSON rewritten without it.
        var policies = await _context.Policies
            .Include(x => x.PolicyProperties).ToListAsync();
        foreach (var policy in policies)
        {
            // Only the first property with this name in each policy is examined.
            var jsonProp = policy.PolicyProperties.FirstOrDefault(y => y.Name == "EnableDeviceControl");
            if (jsonProp == null) continue;

            var enableDeviceControlDto =
                JsonConvert.DeserializeObject<EnableDeviceControlDto>(jsonProp.Value);
            // A JSON null value skips the policy. Malformed JSON throws, and so does a null
            // SelectedBlacklistMedia list in the lookup below.
            if (enableDeviceControlDto == null) continue;

            var blackListItemToDelete =
                enableDeviceControlDto.SelectedBlacklistMedia.FirstOrDefault(x => x.Id == id);
            if (blackListItemToDelete == null) continue;

            // Every selection with the deleted id is removed, not just the first one found.
            enableDeviceControlDto.SelectedBlacklistMedia =
                enableDeviceControlDto.SelectedBlacklistMedia.Where(x => x.Id != id).ToList();
            // The setting is re-serialized with camel-case property names.
            jsonProp.Value = JsonConvert.SerializeObject(enableDeviceControlDto,
                new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });

            // Changes are saved once per changed policy, so an error midway leaves the earlier
            // policies already updated.
            await _context.SaveChangesAsync();
        }

        await _context.CreateAuditLogAsync(auditLog, currentUser);
        return Ok();
    }

    /// <summary>
    /// Runs a synchronous existence query by key. The edit action uses it after a concurrency
    /// conflict to tell a deleted row from one that was changed.
    /// </summary>
    private bool MediaBlacklistEntryExists(Guid id)
    {
        return _context.UsbBlacklistEntries.Any(e => e.Id == id);
    }
}
