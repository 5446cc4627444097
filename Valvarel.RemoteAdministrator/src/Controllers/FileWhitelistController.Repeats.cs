using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

// Not compiled: actions moved line for line out of the other parts of FileWhitelistController because another
// action of the class serves the same route and verb more fully (see the README, files not compiled).
namespace Valvarel.RemoteAdministrator.Controllers
{
public partial class FileWhitelistController : Controller
{
    /// <summary>
    /// Get all items from whitelist.
    /// </summary>
    /// <returns>List of whitelist items.</returns>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Unknown, PageId.FilesWhitelistUpdate);
        var fileWhitelistEntries = await _context.FileWhitelist.ProjectTo<FilelistEntryMiniDto>(_mapper.ConfigurationProvider).ToListAsync();
        
        return Ok(fileWhitelistEntries);
    }
    
    [HttpPost]
    public async Task<IActionResult> CheckExistData([FromBody] FilelistEntryDto value)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        var auditLog = new AuditLog { HostAddress = this.GetRemoteIpAddressInt() };

        // Invalid input goes to the input control helper, which also receives the audit log and
        // user, before any permission check is made.
        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }
        
        // This check runs against the Dashboard page, not the whitelist page used by the other
        // actions.
        UserHelper.CheckUserPermission(_context, user, PageId.Dashboard, PageId.Unknown);
        
        // A file counts as a known threat only when both fingerprint and size match the same IoC
        // row; a match on the fingerprint alone returns false.
        var result = await _context.IoCList.AnyAsync(x => x.Fingerprint == value.Fingerprint && x.Size == value.Size);
        
        return Ok(result);
    }

    /// <summary>
    /// Change whitelist item with given id to new settings.
    /// </summary>
    /// <param name="fileWhitelistEntryId">Id of whitelist item which should be changed.</param>
    /// <param name="value">Item with new settings.</param>
    /// <returns>Ok.</returns>
    [HttpPut("{fileWhitelistEntryId}")]
    public async Task<IActionResult> Put(Guid fileWhitelistEntryId, [FromBody] FilelistEntryDto value)
    {
        var auditLog = new AuditLog { HostAddress = this.GetRemoteIpAddressInt(), AuditLogActionType = AuditLogActionType.Update, AuditLogDomain = AuditLogDomain.FilesWhitelistPage };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Unknown, PageId.FilesWhitelistUpdate);

        var entry = await _context.FileWhitelist.FirstOrDefaultAsync(x => x.Id == fileWhitelistEntryId);
        if (entry == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }
        // The audit detail records the new fingerprint, not the one being replaced.
        auditLog.Details = value.Fingerprint;
        entry.Fingerprint = value.Fingerprint;

        // Device links are replaced outright rather than merged: every existing row for this entry
        // is removed and saved before the new set is added, so a null DeviceFingerprintIds leaves
        // the entry tied to no devices.
        var deviceEntries = await _context.DeviceBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == entry.Id).ToListAsync();
        _context.DeviceBlackAndWhitelist.RemoveRange(deviceEntries);
        await _context.SaveChangesAsync();
        if (value.DeviceFingerprintIds != null)
        {
            foreach (var device in value.DeviceFingerprintIds)
            {
                await _context.DeviceBlackAndWhitelist.AddAsync(new DeviceBlackAndWhiteEntry
                {
                    FileWhitelistEntryId = entry.Id,
                    DeviceId = device,
                    Id = Guid.NewGuid()
                });
            }
        }
        
        // Group links are replaced the same way, so a null GroupIds clears every group for this
        // entry.
        var groupEntries = await _context.GroupBlackAndWhitelist.Where(x => x.FileWhitelistEntryId == entry.Id).ToListAsync();
        _context.GroupBlackAndWhitelist.RemoveRange(groupEntries);
        await _context.SaveChangesAsync();
        if (value.GroupIds != null)
        {
            foreach (var group in value.GroupIds)
            {
                await _context.GroupBlackAndWhitelist.AddAsync(new GroupBlackAndWhiteEntry
                {
                    FileWhitelistEntryId = entry.Id,
                    GroupId = group,
                    Id = Guid.NewGuid()
                });
            }
        }

        entry.Comment = value.Comment;

        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Good;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }



        [HttpPost("import")]
        public async Task<IActionResult> Import([FromBody] ImportTextDto importValue)
        {
            var attemptLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.ImportList,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.FileWhitelist,
                AuditLogSeverity = AuditLogSeverity.Success
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, attemptLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.FileListAdministration, default, attemptLog);

            var values = importValue.ValuesToImport.Select(a => (a.Value1, a.Value2)).ToList();
            var uniqueValues = values.Where(x => x.Value1 != null).Select(x => x.Value1.Trim()).Distinct()
                .OrderBy(x => x).ToList();
            var existingItems = _context.FileWhitelist.Where(x => uniqueValues.Contains(x.Fingerprint))
                .OrderBy(x => x.Fingerprint).ToList();
            var intersect = uniqueValues.Select(a => a.ToLower().Trim()).ToList()
                .Intersect(existingItems.Select(a => a.Fingerprint.ToLower().Trim())).ToList();
            var itemsToAdd = values.Where(x => x.Value1 != null).Select(a => a.Value1).Except(intersect)
                .ToList();
            var itemsDeleted = existingItems.Where(x => !uniqueValues.Contains(x.Fingerprint)).ToList();
            var itemsIgnored = values.Where(x => x.Value1 != null).Select(a => a.Value1)
                .Intersect(intersect).ToList();
            var itemsForImportedList = importValue.ValuesToImport.Where(x => x.Value1 != null).ToList();

            foreach (var value in itemsToAdd)
            {
                var size = long.Parse(itemsForImportedList.FirstOrDefault(x => x.Value1?.Trim() == value?.Trim())
                    ?.Value2 ?? "0");

                _context.FileWhitelist.Add(new FileWhitelistEntry
                {
                    Id = Guid.NewGuid(),
                    Fingerprint = value,
                    UserId = user.Id,
                    Size = size,
                });
            }

            attemptLog.Details = $"Add: {itemsToAdd.Count}";
            await _context.SaveChangesAsync();
            var newItems = await _context.FileWhitelist.Where(x => itemsToAdd.Contains(x.Fingerprint))
                .ToListAsync().ConfigureAwait(false);

            if (importValue.DeleteExistingTags)
            {
                _context.FileWhitelist.RemoveRange(itemsDeleted);
                attemptLog.Details += $"; Deleted: {itemsDeleted.Count}";
            }

            attemptLog.Details += $"; Already exist: {itemsIgnored.Count}";

            var exportType = importValue.ExportDuplicatedType;
            var eventType = AuditLogEvents.DuplicatedFileWhitelistExportOnImport;

            if (exportType != ExportTypes.None && itemsIgnored.Count != 0)
            {
                itemsIgnored = itemsIgnored.Distinct().ToList();
                var items = itemsIgnored.Select(x => new Tuple<string, long>(x,
                        itemsForImportedList.FirstOrDefault(c => c.Value1 == x)?.Value2.ToLongOrNull() ?? 0))
                    .ToList();
                var duplicatedFileName = ItemListHelper.ExportItemList(items, a => a.Item1, a => a.Item2, exportType,
                    eventType);

                newItems.ForEach(a => a.FromFileExportId = duplicatedFileName);
                attemptLog.Details += "; Duplicated File exported on: " + duplicatedFileName;
            }

            attemptLog.AuditLogDomain = AuditLogDomain.FileWhitelist;
            await _context.CreateAuditLogAsync(attemptLog, user, null);

            await _context.SaveChangesAsync();

            return Ok();
        }
        [HttpPost("export")]
        public async Task<IActionResult> ExportFileWhitelist([FromBody] List<string> selectedValues)
        {
            var attemptLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.NoPermission,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.WhiteList
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.FileWhitelist, default, attemptLog);

            const string eventType = AuditLogEvents.ExportFileWhitelist;
            ExportTypes exportType;

            switch (Request.Headers["ExportType"].ToString())
            {
                case "Excel":
                    exportType = ExportTypes.Excel;
                    break;
                case "Csv Semicolon":
                    exportType = ExportTypes.CsvSemicolon;
                    break;
                case "Csv Tab":
                    exportType = ExportTypes.CsvTab;
                    break;
                default:
                    exportType = ExportTypes.CsvSemicolon;
                    break;
            }

            var description = AuditLogEvents.ExportFileWhitelistDescription(exportType.ToString());
            var importantEvents = new List<string> { eventType };

            _context.AddUserAuditLogEvent(user, eventType, description, Request, importantDomainIds: new List<string>(), importantEventTypes: importantEvents);

            var allfiles = await _context.FileWhitelist.ToListAsync().ConfigureAwait(false);

            if (selectedValues != null)
            {
                allfiles = allfiles.Where(x => selectedValues.Contains(x.Id.ToString())).ToList();
            }

            var items = allfiles.Select(x => new { x.Fingerprint, x.Size })
                .ToList();
            var fileName = ItemListHelper.ExportItemList(items, a => a.Fingerprint, a => a.Size, exportType, eventType);

            return Ok(new ExportFileDto
            {
                Filename = fileName
            });
        }

}
}
