/*
 * Provides cleanup helpers. One removes a file and/or a directory tree from disk. The other two
 * walk the link rows of one device or group and mark linked IoC, file and URL list items as
 * disabled when nothing else still uses them. The device and group methods mirror each other, and
 * each checks the opposite link table before disabling an item. Both only change tracked entities
 * through the given context and never call SaveChanges, so the caller has to save afterwards.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers;
public static class FileHelper
{
    /// <summary>
    /// Either argument may be null, empty or point to nothing. Each is checked on its own, so
    /// passing only one is fine, and the directory is deleted recursively with its contents.
    /// </summary>
    public static void DeleteFolderOrFile(string fullPath = null, string extractPath = null)
    {
        if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath)) { File.Delete(fullPath); }
        if (!string.IsNullOrEmpty(extractPath) && Directory.Exists(extractPath)) { Directory.Delete(extractPath, true); }
    }

    public async static Task CheckDeviceBlackAndWhitelistEntryConnection(ValvarelDbContext dbContext, Guid deviceId)
    {
        // The query is deferred and runs when the foreach starts enumerating. Each row may carry
        // an IoC id, a file id and a URL id.
        var deviceLists = dbContext.DeviceBlackAndWhitelist.Where(x => x.DeviceId == deviceId);
        foreach (var deviceEntry in deviceLists)
        {
            if (deviceEntry.IoCListItemId.HasValue)
            {
                // An item counts as unshared only when no link row for a different device
                // references it. For example, if devices A and B both link IoC item 5, cleaning up
                // A leaves item 5 enabled.
                if (!dbContext.DeviceBlackAndWhitelist.Any(x => x.IoCListItemId == deviceEntry.IoCListItemId && x.DeviceId != deviceId))
                {
                    var iocList = await dbContext.IoCList.FirstOrDefaultAsync(x => x.Id == deviceEntry.IoCListItemId);
                    if (iocList == null) { continue; }
                    // Group links also keep an item alive, so an item still assigned to any group
                    // is skipped.
                    if (await dbContext.GroupBlackAndWhitelist.AnyAsync(x => x.IoCListItemId == iocList.Id)) { continue; }
                    iocList.IsDisabled = true;
                    // Once the IoC id is found unshared, the loop moves to the next row, so that
                    // row's file and URL ids are not examined. A shared IoC id falls through to
                    // the file check instead.
                    continue;
                }
            }
            if (deviceEntry.FileWhitelistEntryId.HasValue)
            {
                if (!dbContext.DeviceBlackAndWhitelist.Any(x => x.FileWhitelistEntryId == deviceEntry.FileWhitelistEntryId && x.DeviceId != deviceId))
                {
                    var fileWhitelist = await dbContext.FileWhitelist.FirstOrDefaultAsync(x => x.Id == deviceEntry.FileWhitelistEntryId);
                    if (fileWhitelist == null) { continue; }
                    if (await dbContext.GroupBlackAndWhitelist.AnyAsync(x => x.FileWhitelistEntryId == fileWhitelist.Id)) { continue; }
                    fileWhitelist.IsDisabled = true;
                    continue;
                }
            }
            if (deviceEntry.UrlWhitelistEntryId.HasValue)
            {
                if (!dbContext.DeviceBlackAndWhitelist.Any(x => x.UrlWhitelistEntryId == deviceEntry.UrlWhitelistEntryId && x.DeviceId != deviceId))
                {
                    var urlWhitelist = await dbContext.UrlWhitelist.FirstOrDefaultAsync(x => x.Id == deviceEntry.UrlWhitelistEntryId);
                    if (urlWhitelist != null)
                    {
                        // No continue is needed here because the URL check is the last step of the
                        // loop body.
                        if (!await dbContext.GroupBlackAndWhitelist.AnyAsync(x => x.UrlWhitelistEntryId == urlWhitelist.Id))
                            urlWhitelist.IsDisabled = true;
                    }
                }
            }
        }
    }

    public async static Task CheckGroupBlackAndWhitelistEntryConnection(ValvarelDbContext dbContext, Guid groupId)
    {
        // Same pattern with the roles swapped: sharing is judged against other groups, and any
        // device link keeps the item enabled.
        var groupLists = dbContext.GroupBlackAndWhitelist.Where(x => x.GroupId == groupId);
        foreach (var groupEntry in groupLists)
        {
            if (groupEntry.IoCListItemId.HasValue)
            {
                if (!dbContext.GroupBlackAndWhitelist.Any(x => x.IoCListItemId == groupEntry.IoCListItemId && x.GroupId != groupId))
                {
                    var iocList = await dbContext.IoCList.FirstOrDefaultAsync(x => x.Id == groupEntry.IoCListItemId);
                    if (iocList == null) { continue; }
                    if (await dbContext.DeviceBlackAndWhitelist.AnyAsync(x => x.IoCListItemId == iocList.Id)) { continue; }
                    iocList.IsDisabled = true;
                    continue;
                }
            }
            if (groupEntry.FileWhitelistEntryId.HasValue)
            {
                if (!dbContext.GroupBlackAndWhitelist.Any(x => x.FileWhitelistEntryId == groupEntry.FileWhitelistEntryId && x.GroupId != groupId))
                {
                    var fileWhitelist = await dbContext.FileWhitelist.FirstOrDefaultAsync(x => x.Id == groupEntry.FileWhitelistEntryId);
                    if (fileWhitelist == null) { continue; }
                    if (await dbContext.DeviceBlackAndWhitelist.AnyAsync(x => x.FileWhitelistEntryId == fileWhitelist.Id)) { continue; }
                    fileWhitelist.IsDisabled = true;
                    continue;
                }
            }
            if (groupEntry.UrlWhitelistEntryId.HasValue)
            {
                if (!dbContext.GroupBlackAndWhitelist.Any(x => x.UrlWhitelistEntryId == groupEntry.UrlWhitelistEntryId && x.GroupId != groupId))
                {
                    var urlWhitelist = await dbContext.UrlWhitelist.FirstOrDefaultAsync(x => x.Id == groupEntry.UrlWhitelistEntryId);
                    if (urlWhitelist != null)
                    {
                        if (!await dbContext.DeviceBlackAndWhitelist.AnyAsync(x => x.UrlWhitelistEntryId == urlWhitelist.Id))
                            urlWhitelist.IsDisabled = true;
                    }
                }
            }
        }
    }
}
