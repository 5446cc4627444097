/*
 * Removes, for each given device, the per-device policies, schedules, black and whitelist entries
 * and excluded items that a non-administrator created, then commits every removal in one save. All
 * four tables are filtered the same way: matching device id, a non-default creator id, and a
 * creator whose role is not Administrator.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public partial class DevicesHelper
    {
        /// <summary>
        /// Rows with a default creator id, or created by an administrator, stay in place. An empty
        /// id list marks nothing, so the save writes nothing.
        /// </summary>
        public async Task InvalidateDevicesGroups(ValvarelDbContext context, IEnumerable<Guid> deviceIds)
        {
            foreach (var deviceId in deviceIds)
            {
                // The creator's role is found by a lookup on Users inside the filter expression
                // for each candidate row.
                context.DevicePolicies.RemoveRange(context.DevicePolicies.Where(x => x.DeviceId == deviceId 
                    && x.CreatedByUserId != default &&
                 context.Users.FirstOrDefault(u => u.Id == x.CreatedByUserId).Role != UserRole.Administrator));


                context.ScheduledDevices.RemoveRange(context.ScheduledDevices.Where(x => x.DeviceId == deviceId
                    && x.CreatedByUserId != default &&
                context.Users.FirstOrDefault(u => u.Id == x.CreatedByUserId).Role != UserRole.Administrator));

                context.DeviceBlackAndWhitelist.RemoveRange(context.DeviceBlackAndWhitelist.Where(x => x.DeviceId == deviceId
                    && x.CreatedByUserId != default &&
                context.Users.FirstOrDefault(u => u.Id == x.CreatedByUserId).Role != UserRole.Administrator));

                context.DeviceExcludedItemList.RemoveRange(context.DeviceExcludedItemList.Where(x => x.DeviceId == deviceId
                    && x.CreatedByUserId != default &&
                context.Users.FirstOrDefault(u => u.Id == x.CreatedByUserId).Role != UserRole.Administrator));
            }
            // Removals are only tracked until this call, so if the loop throws, none of them are
            // written.
            await context.SaveChangesAsync();
        }
    }
}
