using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

// Not compiled: actions moved line for line out of the other parts of IoCListController: another action of the
// class serves the same route and verb more fully, or the action is written against another design (IoC lists, scan
// types, messages that this model has no table or column for; see the README, files not compiled).
namespace Valvarel.RemoteAdministrator.Controllers
{
public partial class IoCListController : Controller
{
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> Post([FromBody] IoCListItemDto item)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        var auditLog = new AuditLog
        {
            HostAddress = this.GetRemoteIpAddressInt(),
        };
        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        UserHelper.CheckUserPermission(_context, user, auditLog: auditLog);

        var merged = false;
        IoCListItem addEntryList;
        var isAdmin = _context.Roles.Include(x => x.RoleUsers).Any(x => x.RoleUsers.Any(y => y.UserId == user.Id) && x.Id.ToString() == Roles.Admin.Id);
        switch (item.IoCType)
        {
            case IoCType.FileSha256:
                {
                    var existEntries = await _context.IoCList
                        .Where(x => x.IoCType == item.IoCType
                                    && item.Fingerprint == x.Fingerprint
                                    && x.Size == item.Size
                                    && x.ScanType == item.ScanType)
                        .Select(prop => new { prop.IoCListId, prop.IoCType, prop.Size, prop.Fingerprint, prop.Description, prop.Url, prop.Process, prop.FilePath, prop.ScanType })
                        .ToListAsync();
                    var entry = item;
                    var equalEntry = existEntries.FirstOrDefault(prop => prop.Description == entry.Description
                                                                         && prop.Url == entry.Url
                                                                         && prop.Process == entry.Process
                                                                         && prop.FilePath == entry.FilePath);

                    if (equalEntry != null && entry.InRemove)
                    {
                        // remove
                        _context.IoCList.RemoveRange(_context.IoCList.IgnoreQueryFilters()
                            .Where(prop => prop.IoCType == entry.IoCType && prop.Fingerprint == entry.Fingerprint && prop.Size == entry.Size && ((!isAdmin && prop.CreatedByUserId == user.Id) || isAdmin) && prop.ScanType == item.ScanType));
                    }
                    else
                    {
                        var dynamicGroupIds = _context.DynamicGroups.Select(x => x.Id).ToList();
                        var partnerPermittedGroupIds = _context.PartnerPermittedGroups.Where(prop => prop.UserId == user.Id)
                            .Select(prop => prop.GroupId)
                            .Distinct().ToList();
                        var partnerPermittedUserIds = _context.PartnerPermittedGroups.Where(prop => prop.UserId == user.Id)
                            .Select(prop => prop.GroupId).Distinct().ToList();
                        if (!(partnerPermittedGroupIds?.Count > 0) && !(partnerPermittedUserIds?.Count > 0))
                        {
                            partnerPermittedGroupIds = _context.PermittedGroup.Where(prop => prop.UserId == user.Id)
                                .Select(prop => prop.GroupId)
                                .Distinct().ToList();
                        }
                        var groupIds = _context.Groups.Where(x => partnerPermittedGroupIds!.Contains(x.Id) || x.UserId == user.Id || partnerPermittedUserIds!.Contains(x.UserId)).Select(x => x.Id).ToList();

                        var devices = _context.Devices.IgnoreQueryFilters().Where(x =>
                                !(!(partnerPermittedGroupIds == null || partnerPermittedGroupIds.Count <= 0) && !isAdmin
                                                                                                            && !partnerPermittedGroupIds.Contains(x.GroupId))
                                && ((!isAdmin && x.CreatedByUserId == user.Id)
                                    || isAdmin))
                            .Where(x => groupIds.Contains(x.GroupId) || x.CreatedByUserId == user.Id || partnerPermittedUserIds.Contains(x.CreatedByUserId!.Value));
                        var deviceIds = await devices.Select(x => x.Id).ToListAsync();
                        foreach (var id in deviceIds)
                        {
                            merged = false;
                            if (!(from existEntry in existEntries
                                  let hasSameValue = existEntry.Description == entry.Description && existEntry.Url == entry.Url && existEntry.Process == entry.Process && existEntry.FilePath == entry.FilePath && existEntry.ScanType == entry.ScanType
                                  let hasEmpty = existEntry.Description == entry.Description || existEntry.Url == entry.Url || existEntry.Process == entry.Process || existEntry.FilePath == entry.FilePath || existEntry.ScanType == entry.ScanType
                                  where hasSameValue || hasEmpty
                                  select existEntry).Any())
                            {
                                continue;
                            }

                            var partnerGroupIds = _context.PartnerPermittedGroups
                                .Where(x => x.UserId == user.Id)
                                .Select(x => x.GroupId).ToList();

                            var groupItem = await _context.Devices.IgnoreQueryFilters()
                                .Where(x => x.Id == id).Include(x => x.IoCListItems)
                                .Select(x => new { x.GroupId })
                                .OrderBy(x => x.GroupId).FirstOrDefaultAsync();
                            if (groupItem == null)
                            {
                                return new NotFoundObjectResult("Group not found!");
                            }

                            if (!(partnerGroupIds.Contains(groupItem.GroupId) || user.Id == _context.Groups.FirstOrDefault(x => x.Id == groupItem.GroupId)!.UserId || partnerPermittedUserIds.Contains(_context.Groups.FirstOrDefault(x => x.Id == groupItem.GroupId)!.UserId)))
                            {
                                if (!(isAdmin && user.Id == _context.Devices.FirstOrDefault(x => x.Id == id)!.CreatedByUserId))
                                {
                                    continue;
                                }
                            }

                            if (!isAdmin && user.Id != _context.Devices.FirstOrDefault(x => x.Id == id)!.CreatedByUserId) continue;

                            if (entry.InRemove)
                            {
                                equalEntry = existEntries.FirstOrDefault(prop => prop.Description == entry.Description &&
                                                                                 prop.Url == entry.Url &&
                                                                                 prop.Process == entry.Process &&
                                                                                 prop.FilePath == entry.FilePath &&
                                                                                 prop.ScanType == entry.ScanType);

                                // find added Ioc to device
                                if (equalEntry != null)
                                {
                                    var savedIocsInDevice = await _context.IoCList
                                        .Where(prop => prop.IoCType == entry.IoCType &&
                                                       prop.Fingerprint == entry.Fingerprint &&
                                                       prop.Size == entry.Size &&
                                                       prop.ScanType == entry.ScanType &&
                                                       (!string.IsNullOrEmpty(prop.Description) && prop.Description == entry.Description || string.IsNullOrEmpty(prop.Description)) &&
                                                       (!string.IsNullOrEmpty(prop.Url) && prop.Url == entry.Url || string.IsNullOrEmpty(prop.Url)) &&
                                                       (!string.IsNullOrEmpty(prop.Process) && prop.Process == entry.Process || string.IsNullOrEmpty(prop.Process)) &&
                                                       (!string.IsNullOrEmpty(prop.FilePath) && prop.FilePath == entry.FilePath || string.IsNullOrEmpty(prop.FilePath))).ToListAsync();
                                    var savedIocIdsInDevice = savedIocsInDevice.Select(x => x.Id).ToList();
                                    var savedIocInDevice = await _context.DeviceBlackAndWhitelist.Where(x => savedIocIdsInDevice.Contains(x.IoCListItemId) && x.DeviceId == id).ToListAsync();

                                    if (savedIocInDevice.Count != 0)
                                    {
                                        _context.DeviceBlackAndWhitelist.RemoveRange(savedIocInDevice);
                                        await _context.SaveChangesAsync();
                                    }

                                    // if there aren't any devices left, remove the ioc from the list
                                    if (!await _context.DeviceBlackAndWhitelist.AnyAsync(deviceBlackAndWhiteEntry =>
                                            deviceBlackAndWhiteEntry.IoCListItemId == savedIocIdsInDevice.First()))
                                    {
                                        _context.IoCList.RemoveRange(await _context.IoCList.Where(x => savedIocIdsInDevice.Contains(x.Id)).ToListAsync());
                                        await _context.SaveChangesAsync();
                                    }
                                    
                                    if (merged) break;
                                    continue;
                                }
                            }

                            // first check the IoC list and find the matched ioc and if it doesn't exist add the ioc
                            var equalEntryNotSame = existEntries.FirstOrDefault(prop => string.IsNullOrEmpty(entry.Description ?? "") || (prop.Description == "" || prop.Description == entry.Description)
                                                                                                                                      && (string.IsNullOrEmpty(entry.Url ?? "") || prop.Url == "" || prop.Url == entry.Url)
                                                                                                                                      && (string.IsNullOrEmpty(entry.Process ?? "") || prop.Process == "" || prop.Process == entry.Process)
                                                                                                                                      && (string.IsNullOrEmpty(entry.FilePath ?? "") || prop.FilePath == "" || prop.FilePath == entry.FilePath)
                                                                                                                                      && (string.IsNullOrEmpty(entry.ScanType ?? "") || prop.ScanType == "" || prop.ScanType == entry.ScanType));

                            // find added IoC to device
                            if (equalEntryNotSame != null)
                            {
                                 var savedIocsInDevice = _context.IoCList.Where(prop => prop.IoCType == equalEntryNotSame.IoCType &&
                                                   prop.Fingerprint == equalEntryNotSame.Fingerprint &&
                                                   prop.Size == equalEntryNotSame.Size &&
                                                   prop.ScanType == entry.ScanType &&
                                                  (!string.IsNullOrEmpty(prop.Description) && prop.Description == equalEntryNotSame.Description && prop.Description == entry.Description || string.IsNullOrEmpty(prop.Description) && string.IsNullOrEmpty(equalEntryNotSame.Description))&&
                                                  (!string.IsNullOrEmpty(prop.Url) && prop.Url == equalEntryNotSame.Url && prop.Url == entry.Url || string.IsNullOrEmpty(prop.Url) && string.IsNullOrEmpty(equalEntryNotSame.Url)) &&
                                                  (!string.IsNullOrEmpty(prop.Process) && prop.Process == equalEntryNotSame.Process && prop.Process == entry.Process || string.IsNullOrEmpty(prop.Process) && string.IsNullOrEmpty(equalEntryNotSame.Process)) &&
                                                  (!string.IsNullOrEmpty(prop.FilePath) && prop.FilePath == equalEntryNotSame.FilePath && prop.FilePath == entry.FilePath || string.IsNullOrEmpty(prop.FilePath) && string.IsNullOrEmpty(equalEntryNotSame.FilePath))).FirstOrDefault();
                                 
                                 IoCListItem? ioc;

                                 if (savedIocsInDevice != null)
                                 {
                                     ioc = savedIocsInDevice;
                                 }
                                 else
                                 {
                                     ioc = new IoCListItem
                                     {
                                         CreatedByUserId = user.Id,
                                         IoCListId = equalEntryNotSame.IoCListId,
                                         IoCType = equalEntryNotSame.IoCType,
                                         Fingerprint = equalEntryNotSame.Fingerprint,
                                         Size = equalEntryNotSame.Size,
                                         ScanType = equalEntryNotSame.ScanType,
                                         Description = !string.IsNullOrEmpty(entry.Description) ? entry.Description : equalEntryNotSame.Description,
                                         Url = !string.IsNullOrEmpty(entry.Url) ? entry.Url : equalEntryNotSame.Url,
                                         Process = !string.IsNullOrEmpty(entry.Process) ? entry.Process : equalEntryNotSame.Process,
                                         FilePath = !string.IsNullOrEmpty(entry.FilePath) ? entry.FilePath : equalEntryNotSame.FilePath
                                     };
                                     ioc.Validate();
                                     _context.IoCList.Add(ioc);
                                     await _context.SaveChangesAsync();
                                 }

                                 // Add the ioc to device
                                 var deviceBlackAndWhitelist = new DeviceBlackAndWhiteEntry
                                 {
                                     CreatedByUserId = user.Id,
                                     DeviceId = id,
                                     IoCListItemId = ioc.Id
                                 };
                                 deviceBlackAndWhitelist.Validate();
                                 _context.DeviceBlackAndWhitelist.Add(deviceBlackAndWhitelist);
                                 await _context.SaveChangesAsync();
                                if (merged) break;
                                continue;
                            }
                            addEntryList = new IoCListItem
                            {
                                CreatedByUserId = user.Id,
                                IoCListId = _context.IoCLists.First(x => x.Name == IoCLists.LocalName).Id,
                                IoCType = item.IoCType,
                                Fingerprint = item.Fingerprint,
                                Size = item.Size,
                                ScanType = item.ScanType,
                                Description = entry.Description,
                                Url = entry.Url,
                                Process = entry.Process,
                                FilePath = entry.FilePath
                            };
                            addEntryList.Validate();
                            _context.IoCList.Add(addEntryList);

                            var entryDevice = new DeviceBlackAndWhiteEntry { CreatedByUserId = user.Id, DeviceId = id, IoCListItemId = addEntryList.Id };
                            entryDevice.Validate();
                            _context.DeviceBlackAndWhitelist.Add(entryDevice);
                            merged = true;
                            break;
                        }
                    }

                    break;
                }
                case IoCType.UrlSha256:
                    addEntryList = new IoCListItem
                    {
                        CreatedByUserId = user.Id,
                        IoCListId = _context.IoCLists.First(x => x.Name == IoCLists.LocalName).Id,
                        IoCType = item.IoCType,
                        Fingerprint = item.Fingerprint,
                        Size = item.Size,
                        ScanType = item.ScanType,
                        Massage = item.Massage
                    };
                    addEntryList.Validate();
                    _context.IoCList.Add(addEntryList);

                    break;
                default:
                    return BadRequest();
            }

            await _context.SaveChangesAsync();
            return Ok();
        }

    [HttpPut("{id}")]
    public async Task<IActionResult> Put(Guid id, [FromBody] IoCListItemDto ioc)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.IoCListEntryEdited,
            HostAddress = this.GetRemoteIpAddressInt(),
        };
        
        if (user == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Unauthorized();
        }

        var existIoc = _context.IoCList.Any(x => x.Id == id);

        if (!existIoc)
        {
            return NotFound();
        }

        UserHelper.CheckUserPermission(_context, user, PageId.InfectionIndicators, PageId.None, auditLog);

        auditLog.AuditLogDomain = AuditLogDomain.IoCList;
        var save = false;
        switch (ioc.IoCType)
        {
            case IoCType.UrlSha256:
                {
                    var selectedIoC = _context.IoCList.FirstOrDefault(x => x.Id == id);
                    if (selectedIoC == null) return BadRequest();

                    selectedIoC.Url = ioc.Url;
                    selectedIoC.ScanType = ioc.ScanType;
                    selectedIoC.Massage = ioc.Massage;
                    save = true;
                    break;
                }
            case IoCType.FileSha256:
                {
                    var selectedIoC = _context.IoCList.FirstOrDefault(x => x.Id == id);
                    if (selectedIoC == null) return BadRequest();

                    selectedIoC.Fingerprint = ioc.Fingerprint;
                    selectedIoC.Size = ioc.Size;
                    selectedIoC.ScanType = ioc.ScanType;
                    selectedIoC.Description = ioc.Description;
                    selectedIoC.Url = ioc.Url;
                    selectedIoC.Process = ioc.Process;
                    selectedIoC.FilePath = ioc.FilePath;
                    save = true;
                    break;
                }
        }

        if (save)
        {
            await _context.SaveChangesAsync();
        }

        return Ok();
    }

    [HttpPost("import")]
    public async Task<IActionResult> Import([FromBody] ImportTextDto importValue)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.InfectionIndicators, PageId.None);

        var iocLists = _context.IoCList.ToList();
        var currentEntriesList = iocLists.Select(x => new
        {
            x.IoCType,
            x.Fingerprint,
            x.Size,
            x.Url,
            x.FilePath,
            x.Process
        }).ToList();

        switch (importValue.IoCType)
        {
            case IoCType.UrlSha256:
                {
                    var entryGuidList = iocLists.Select(x => x.Fingerprint).ToList();

                    foreach (var entry in importValue.Values)
                    {
                        var item = new IoCItemDto
                        {
                            IoCType = importValue.IoCType,
                            Fingerprint = CryptHelper.Sha256Hash(entry.Url ?? string.Empty),
                            Size = 0,
                            Description = entry.Description,
                            Url = entry.Url,
                            Process = string.Empty,
                            FilePath = string.Empty
                        };
                        if (entryGuidList.Contains(item.Fingerprint))
                        {
                            continue;
                        }

                        var addEntry = new IoCListItem
                        {
                            CreatedByUserId = user.Id,
                            IoCListId = _context.IoCLists.First(x => x.Name == IoCLists.LocalName).Id,
                            IoCType = item.IoCType,
                            Fingerprint = item.Fingerprint,
                            Size = item.Size,
                            Description = item.Description,
                            Url = item.Url,
                            Process = item.Process ?? string.Empty,
                            FilePath = item.FilePath
                        };
                        addEntry.Validate();

                        _context.IoCList.Add(addEntry);
                        entryGuidList.Add(item.Fingerprint);
                    }

                    break;
                }
            case IoCType.FileSha256 or IoCType.Process or IoCType.FilePath:
                {
                    foreach (var entry in importValue.Values)
                    {
                        if (entry.Process == null) continue;
                        var item = new IoCItemDto
                        {
                            IoCType = importValue.IoCType,
                            Fingerprint = entry.Value,
                            Size = 0,
                            Description = entry.Description,
                            Url = entry.Url,
                            Process = entry.Process,
                            FilePath = entry.FilePath
                        };

                        var isInList = currentEntriesList.Any(prop =>
                            prop.IoCType == item.IoCType &&
                            prop.Fingerprint == item.Fingerprint &&
                            prop.Size == item.Size &&
                            prop.Url == item.Url &&
                            prop.Process == item.Process &&
                            prop.FilePath == item.FilePath);

                        if (isInList)
                        {
                            continue;
                        }

                        var addEntry = new IoCListItem
                        {
                            CreatedByUserId = user.Id,
                            IoCListId = _context.IoCLists.First(x => x.Name == IoCLists.LocalName).Id,
                            IoCType = item.IoCType,
                            Fingerprint = item.Fingerprint,
                            Size = item.Size,
                            Description = !string.IsNullOrEmpty(item.Description) ? item.Description : string.Empty,
                            Url = !string.IsNullOrEmpty(item.Url) ? item.Url : string.Empty,
                            Process = !string.IsNullOrEmpty(item.Process) ? item.Process : string.Empty,
                            FilePath = !string.IsNullOrEmpty(item.FilePath) ? item.FilePath : string.Empty
                        };
                        addEntry.Validate();

                        _context.IoCList.Add(addEntry);
                    }

                    break;
                }
            default:
                return BadRequest();
        }

        await _context.SaveChangesAsync();
        return Ok();
    }
}
}
