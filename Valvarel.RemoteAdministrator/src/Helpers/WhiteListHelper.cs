using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Whether a detection is covered by the file or URL whitelist. An entry that lists no device and
    /// no group covers every device; otherwise it covers the devices it lists and the devices of the
    /// groups it lists. The threat-log views call these while their own query is still being read, so
    /// the lookups run on a context of their own over the same connection string.
    /// </summary>
    public static class WhiteListHelper
    {
        public static bool IsFileWhitelisted(ValvarelDbContext dbContext, string fingerprint, long size, Guid deviceId)
        {
            using var db = OwnContext(dbContext);
            var groupId = db.Devices.Where(x => x.Id == deviceId).Select(x => x.GroupId).FirstOrDefault();
            return db.FileWhitelist.AsNoTracking()
                .Where(x => !x.IsDisabled && x.Fingerprint == fingerprint && x.Size == size)
                .Any(x => (!x.ListedDevices.Any() && !x.ListedGroups.Any())
                          || x.ListedDevices.Any(d => d.DeviceId == deviceId)
                          || x.ListedGroups.Any(g => g.GroupId == groupId));
        }

        /// <summary>
        /// anyDeviceWhitelist tells whether the entry lists any device or group at all (the caller
        /// has looked it up once for all rows).
        /// </summary>
        public static bool IsUrlWhitelisted(ValvarelDbContext dbContext, Guid urlWhitelistEntryId, Guid deviceId, bool anyDeviceWhitelist)
        {
            if (!anyDeviceWhitelist)
            {
                return true;
            }

            using var db = OwnContext(dbContext);
            var groupId = db.Devices.Where(x => x.Id == deviceId).Select(x => x.GroupId).FirstOrDefault();
            return db.DeviceBlackAndWhitelist.Any(x => x.UrlWhitelistEntryId == urlWhitelistEntryId && x.DeviceId == deviceId)
                   || db.GroupBlackAndWhitelist.Any(x => x.UrlWhitelistEntryId == urlWhitelistEntryId && x.GroupId == groupId);
        }

        private static ValvarelDbContext OwnContext(ValvarelDbContext dbContext)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(dbContext.Database.GetConnectionString());
            return new ValvarelDbContext(optionsBuilder.Options, null);
        }
    }
}
