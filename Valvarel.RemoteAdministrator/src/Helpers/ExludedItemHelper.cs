/*
 * Marks a path/extension entry disabled when a given device's or group's link to it is the only
 * link of that kind left. Each method walks the link rows of one device or group and checks
 * whether any other link row of the same kind points at the same entry. If none does, it checks
 * whether a link of the other kind (group or device) still uses the entry. Changes are only
 * tracked on the context, so the caller must save them.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers;

public class ExludedItemHelper {
    public static async Task CheckDeviceExcludedItemEntryConnection(ValvarelDbContext dbContext, Guid deviceId) {
        var deviceExcludedItemEntrys = dbContext.DeviceExcludedItemList.Where(x => x.DeviceId == deviceId);

        foreach (var deviceExcludedItemEntry in deviceExcludedItemEntrys) {
            // The current row is excluded by Id, so only other links count. For example, if path P
            // is linked only by this row and by no group, P is disabled, but a single group link
            // keeps it enabled.
            var anyPath = dbContext.DeviceExcludedItemList.Any(x =>
                x.ExcludePathAndExtensionId == deviceExcludedItemEntry.ExcludePathAndExtensionId &&
                x.Id != deviceExcludedItemEntry.Id);

            if (!anyPath) {
                var changeExcludedPathAndExtension = await dbContext.ExcludePathAndExtensions.FirstAsync(x => x.Id == deviceExcludedItemEntry.ExcludePathAndExtensionId);
                var anyConnectionInGroup = await dbContext.GroupExcludedItemList.AnyAsync(x => x.ExcludePathAndExtensionId == changeExcludedPathAndExtension.Id);

                if (anyConnectionInGroup) {
                    continue;
                }

                changeExcludedPathAndExtension.IsDisabled = true;
            }
        }
    }

    /// <summary>
    /// Mirrors the device check, with the roles of group links and device links swapped.
    /// </summary>
    public static async Task CheckGroupExcludedItemEntryConnection(ValvarelDbContext dbContext, Guid groupId) {
        var groupExcludedItemEntrys = dbContext.GroupExcludedItemList.Where(x => x.GroupId == groupId);

        foreach (var groupExcludedItemEntry in groupExcludedItemEntrys) {
            var anyPath = dbContext.GroupExcludedItemList.Any(x =>
                x.ExcludePathAndExtensionId == groupExcludedItemEntry.ExcludePathAndExtensionId &&
                x.Id != groupExcludedItemEntry.Id);

            if (!anyPath) {
                var changeExcludedPathAndExtension = await dbContext.ExcludePathAndExtensions.FirstAsync(x => x.Id == groupExcludedItemEntry.ExcludePathAndExtensionId);
                var isUsedByAnyDevice = await dbContext.DeviceExcludedItemList.AnyAsync(x => x.ExcludePathAndExtensionId == changeExcludedPathAndExtension.Id);
				
                if (isUsedByAnyDevice) {
                    continue;
                }

                changeExcludedPathAndExtension.IsDisabled = true;
            }
        }
    }
}
