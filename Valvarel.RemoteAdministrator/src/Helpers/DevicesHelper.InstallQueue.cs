/*
 * Finds the LDAP configuration that applies to a device group and queues devices for installation
 * from a build template. The LDAP lookup takes the first usable configuration found walking the
 * group hierarchy backwards. Queueing skips devices that already have a queued or assigned item
 * for the template in the group. Items are only added to the context here, so the caller must save
 * it.
 */
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.Enums;
using Valvarel.RemoteAdministrator.Models.Models;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Helpers;

public partial class DevicesHelper
{
    public static async Task<RemoteInstallationLdapDto?> GetLdapConfigurationAsync(ValvarelDbContext context,
        List<GroupHierarchyLevelDto> groupHierarchy)
    {
        if (groupHierarchy.Count == 0)
        {
            return null;
        }

        // Walking from the end lets later levels win: if levels 0 and 2 both have usable
        // configurations, level 2's is returned. A disabled configuration, or one missing its
        // object category or class, is skipped and the search goes on.
        for (var i = groupHierarchy.Count - 1; i >= 0; i--)
        {
            var group = groupHierarchy[i];

            if (group.LdapId != null)
            {
                var ldapConfiguration = await context.LdapConfigurations.FirstOrDefaultAsync(x =>
                    x.Id == group.LdapId.Value
                    && x.Enabled
                    && !string.IsNullOrEmpty(x.ObjectCategory)
                    && !string.IsNullOrEmpty(x.ObjectClass));

                if (ldapConfiguration != null)
                {
                    return new RemoteInstallationLdapDto(ldapConfiguration, group);
                }
            }
        }

        return null;
    }

    public static async Task<int> AddDeviceToQueueAsync(ValvarelDbContext context, RABuildTemplate template,
        Guid groupId, Guid deviceId, DateTime? executionTime = null, Guid? tagId = null, Guid? ldapID = null)
    {
        // Wrapping the id lets a single device share the bulk method's duplicate check and count.
        var list = new List<Guid> { deviceId };
        return await AddDevicesToQueueAsync(context, template, groupId, list, executionTime, tagId, ldapID);
    }

    public static async Task<int> AddDevicesToQueueAsync(ValvarelDbContext context, RABuildTemplate template,
        Guid groupId, IEnumerable<Guid> deviceIds, DateTime? executionTime = null, Guid? tagId = null,
        Guid? ldapID = null)
    {
        var possibleDevicesToAdd = context.Devices.Where(x => deviceIds.Contains(x.DeviceId)).ToList();

        // Items in other states, or for devices outside this group, don't block a new entry.
        var existingQueueItems = context.DeviceQueueItems
            .Include(x => x.Device)
            .Where(x => x.TemplateId == template.TemplateId &&
                        x.Device.GroupId == groupId &&
                        (x.StateEnum == DeviceQueueItemState.QUEUED ||
                         x.StateEnum == DeviceQueueItemState.ASSIGNED))
            .ToList();

        var countToAdd = 0;

        foreach (var device in possibleDevicesToAdd)
        {
            if (!existingQueueItems.Exists(x => x.DeviceId == device.DeviceId))
            {
                await context.DeviceQueueItems.AddAsync(new DeviceQueueItem
                {
                    Id = Guid.NewGuid(),
                    DeviceId = device.DeviceId,
                    Device = device,
                    TemplateId = template.TemplateId,
                    ExecutionTime = executionTime,
                    State = DeviceQueueItemState.QUEUED,
                    RABuildTemplateTagId = tagId,
                    LDAPConfigurationId = ldapID
                });
                countToAdd++;
            }
        }

        // With 3 ids, one already queued, this returns 2. Ids with no matching device are dropped
        // uncounted.
        return countToAdd;
    }
}
