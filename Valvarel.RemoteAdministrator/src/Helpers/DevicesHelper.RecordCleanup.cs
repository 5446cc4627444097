/*
 * Removes device-scoped policies, schedules, black/white list entries and excluded items that were
 * created by users who lose access when devices move from the old group to the new one. All
 * removals for every device are tracked first and then written in one save.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public partial class DevicesHelper
    {
        public async Task DeleteRelatedRecordsForDevicesAsync(Guid? oldGroupId, Guid groupId, ValvarelDbContext context, IEnumerable<Guid> deviceIds)
        {
            // Deferred query of users permitted on the old group but not the new one; it is not
            // run here but embedded as a subquery in each lookup below.
            var removedUserIds = context.Users.Include(x => x.PermittedGroups).Where(x => x.PermittedGroups.Any(x => x.GroupId == oldGroupId)).Where(x => x.PermittedGroups.All(a => a.GroupId != groupId));

            // Each RemoveRange enumerates its query, so four database reads run per device.
            foreach (var deviceId in deviceIds)
            {
                var policies = context.DevicePolicies.Where(x => x.DeviceId == deviceId && removedUserIds.Any(r => r.Id == x.CreatedByUserId));
                context.DevicePolicies.RemoveRange(policies);

                var scheduledDevices = context.ScheduledDevices.Where(x => x.DeviceId == deviceId && removedUserIds.Any(r => r.Id == x.CreatedByUserId));
                context.ScheduledDevices.RemoveRange(scheduledDevices);

                var blackWhiteList = context.DeviceBlackAndWhitelist.Where(x => x.DeviceId == deviceId && removedUserIds.Any(r => r.Id == x.CreatedByUserId));
                context.DeviceBlackAndWhitelist.RemoveRange(blackWhiteList);

                var exclList = context.DeviceExcludedItemList.Where(x => x.DeviceId == deviceId && removedUserIds.Any(r => r.Id == x.CreatedByUserId));
                context.DeviceExcludedItemList.RemoveRange(exclList);
            }

            // One save commits every tracked removal across all devices together.
            await context.SaveChangesAsync();
        }
    }
}
