/*
 * Deletes groups together with their subtrees and dependent records, walks the group hierarchy
 * breadth-first, and syncs groups and devices from an LDAP directory. DeleteRecursively deletes
 * children before their parent. For each group it disables users who would lose their last
 * permitted group, moves devices up to the parent group, removes deployments and their installer
 * files, and has other helpers clear links to the group. LdapSync pages through computer objects
 * under a group's distinguished name, finds or creates one group per OU in each entry's path, then
 * adds new devices or moves existing ones matched by FQDN. It finally removes agentless devices
 * under the synced domain that the directory no longer lists. Every method works through the
 * DbContext passed in and saves through it many times, so any other pending changes in that
 * context are committed along the way.
 */
using System.Collections;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;
using Microsoft.EntityFrameworkCore;
using ExceptionHandler = weltaRel.ExceptionHandler.ExceptionHandler;
using Valvarel.RemoteAdministrator.Extensions;


namespace Valvarel.RemoteAdministrator.Helpers;

/// <summary>
/// Only static methods and no fields, so all state lives in the DbContext and arguments each call
/// receives.
/// </summary>
public class GroupHelper
{
    /// <summary>
    /// list must contain every child group by Id, because recursion continues on the instance found
    /// in list, not on the object in group.Children. A false from any child stops the walk before
    /// this group is changed. Otherwise the method returns true after its final save.
    /// </summary>
    public static async Task<bool> DeleteRecursively(ValvarelDbContext dbContext, Group group, List<Group> list, long? hostAddress, User? user)
    {
        // ToList takes a copy, so removing child groups during recursion does not change the
        // collection being enumerated.
        foreach (var child in group.Children.ToList())
        {
            var groups = list.FirstOrDefault(x => x.Id == child.Id);
            var delete = await DeleteRecursively(dbContext, groups, list, hostAddress, user);

            if (!delete)
            {
                return await Task.FromResult(false);
            }
        }

        // Only users whose sole permitted group is this one are matched. A user permitted only for
        // this group is disabled, while a user who is also permitted for another group is left
        // active.
        var managedUsers = await dbContext.Users.Include(x => x.PermittedGroups).Where(x => x.PermittedGroups.Any(y => y.GroupId == @group.Id) && x.PermittedGroups.Count() == 1).ToListAsync();

        if (managedUsers.Count() != 0)
        {
            managedUsers.ForEach(x =>
            {
                x.IsLoginEnable = false;
                x.IsActive = false;
            });

            // One audit entry covers all disabled users, with their names joined by commas, for
            // example "u1,u2".
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.InactiveUser,
                HostAddress = hostAddress,
                AuditLogDomain = AuditLogDomain.User,
                AuditLogSeverity = AuditLogSeverity.Information,
                Details = string.Join(",", managedUsers.Select(x => x.Name))
            };
            await dbContext.CreateAuditLogAsync(auditLog, user);
        }

        // deviceIds is a lazy query over group.Devices, so it is enumerated once by Any and again
        // inside the helper.
        var deviceIds = group.Devices.Select(x => x.Id);
        if (deviceIds.Any())
        {
            await DevicesHelper.RemoveUnauthorizedDevicesViaDeviceId(dbContext, deviceIds);
        }

        // Stays null for a root group, so that group's devices end up with no group.
        Guid? groupParentId = null;

        if (group.ParentId != null)
        {
            groupParentId = group.ParentId;
        }

        // These are tracked changes. They reach the database at the SaveChangesAsync after the
        // deployment loop, before the batch update below runs.
        foreach (var device in group.Devices)
        {
            device.GroupId = groupParentId;
        }

        var deployments = await dbContext.Deployments.Where(x => x.GroupId == @group.Id).ToListAsync();

        foreach (var deployment in deployments)
        {
            // Each deployment maps to a path under the offline installers folder named by its Id.
            // Unfinished deployments use the same path with "zipFile" appended directly, with no
            // separator.
            string storagepath = Path.GetFullPath(Path.Combine(ValvarelWebHost.OfflineInstallersPath(), deployment.Id.ToString()));

            // Each deployment row is removed and saved on its own before its files are touched, so
            // a failing file operation leaves the row already deleted.
            dbContext.Deployments.Remove(deployment);
            await dbContext.SaveChangesAsync();

            if (deployment != null && deployment.Status == DeploymentStatus.Finished)
            {
                if (File.Exists(storagepath))
                {
                    File.Delete(storagepath);
                }
            }
            else if (deployment != null && deployment.Status != DeploymentStatus.Finished && Directory.Exists(storagepath + "zipFile"))
            {
                // The directory is deleted by a task scheduled one minute later, not at this
                // point.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromMinutes(1), (() => {Directory.Delete(storagepath + "zipFile", true);}), true);
            }
        }

        await dbContext.SaveChangesAsync();

        // Clears GroupId through the batch update extension, keyed by the column name and this
        // group's Id, after the devices above were saved with their new parent.
        await dbContext.BatchUpdateAsync<Device>(new
        {
            GroupId = (Guid?)null
        }, "GroupId", group.Id);

        // These helpers each receive only the group Id, and they run before the group row is
        // removed.
        await ExludedItemHelper.CheckGroupExcludedItemEntryConnection(dbContext, group.Id);
        await FileHelper.CheckGroupBlackAndWhitelistEntryConnection(dbContext, group.Id);
        await PFRuleHelper.CheckGroupPFRuleEntryConnection(dbContext, group.Id);
        await LicenseHelper.CheckGroupLicense(dbContext, group.Id);
        await CheckGroupMobileRegisterLink(dbContext, group.Id);

        // The log settings and group removals are saved together by the final SaveChangesAsync.
        dbContext.LogSettingsDeviceAndGroup.RemoveRange(dbContext.LogSettingsDeviceAndGroup.Where(x => x.GroupId == group.Id));

        dbContext.Groups.Remove(@group);

        await dbContext.SaveChangesAsync();
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Breadth-first walk from groupId. The returned queue starts with groupId and then holds each
    /// descendant it reaches. When isForSetting is true, only child groups with
    /// ResellerType.Undefined are followed. A null groupId throws at the cast when it is dequeued.
    /// </summary>
    public static async Task<Queue<Guid?>> GetChildren(ValvarelDbContext dbContext, Guid? groupId, bool isForSetting = false)
    {
        // The non-generic Queue holds boxed Guid? values, which lets the starting id be enqueued
        // as given.
        Queue queue = new Queue();
        queue.Enqueue(groupId);

        var mainStack = new Queue<Guid?>();

        // All groups are loaded once and ordered by Ordinal, so siblings are enqueued in that
        // order. Example: root R has children A (ordinal 1) and B (ordinal 2), and A has child C.
        // The result is R, A, B, C.
        var groups = await dbContext.Groups.OrderBy(x => x.Ordinal).ToArrayAsync();
        while (queue.Count > 0)
        {
            Guid parentId = (Guid)queue.Dequeue();

            mainStack.Enqueue(parentId);

            // Skipping a group whose ParentId is its own Id keeps the loop from re-enqueueing it
            // forever. With isForSetting set, a skipped child also cuts off its whole subtree.
            var collection = groups.Where(x => (x.ParentId == parentId) && x.Id != parentId && ((isForSetting && x.ResellerType == ResellerType.Undefined) || !isForSetting));

            foreach (var entry in collection)
            {
                queue.Enqueue(entry.Id);
            }
        }

        // The only real await is the group load. The queue is returned already complete.
        return await Task.FromResult(mainStack);
    }

    /// <summary>
    /// Removes at most one link, the first found for the group, and saves it at once.
    /// </summary>
    public static async Task CheckGroupMobileRegisterLink(ValvarelDbContext dbContext, Guid groupId)
    {
        var mobileRegisterLink = await dbContext.MobileRegisterLinks.FirstOrDefaultAsync(x => x.AssignedGroupId == groupId);
        if (mobileRegisterLink != null)
        {
            dbContext.MobileRegisterLinks.Remove(mobileRegisterLink);
            await dbContext.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Returns true only if at least one existing device was matched and moved. A run that only
    /// creates devices returns false. LdapException is handled per entry, while any other exception
    /// propagates to the caller.
    /// </summary>
    public static async Task<bool> LdapSync(ValvarelDbContext _context, LdapConnection ldapConnection, Group entry, User? user, bool isInstallAppsOnNewDevices)
    {
        var response = false;

        try
        {
            var checkUserAdminResponse = new UserHelperResponse(true, string.Empty, isPermitted: true);
            // All devices are loaded once with their identifiers and agents. Newly created devices
            // are appended later, so later entries in the same run can match them.
            var devices = await _context.Devices.Include(x => x.DeviceIdentifiers).Include(x => x.Agents).ToListAsync();

            // These hold the virtual list view paging state. pageNumber is the start index, each
            // window asks for pageSize entries after it, and totalResults carries the server's
            // content count back into the next request.
            int pageNumber = 1;
            int totalResults = 0;
            int pageSize = 10;
            int totalTracked = 0;
            string searchFilter = "(&(objectClass=computer))";

            int entryCount = 0;
            int errorCount = 0;

            List<string> fullyQualifiedDomainNames = new List<string>();
    
            do
            {
                // Paging stops once more than pageSize (10) LDAP errors have been counted across
                // all pages.
                if (errorCount > pageSize)
                {
                    break;
                }

                var vlvRequestControl = new LdapVirtualListControl(pageNumber, 0, pageSize, totalResults);
                // A virtual list view needs a server-side sort, supplied here on cn and marked
                // critical.
                LdapSortKey[] ldapSortKeys = new LdapSortKey[] { new LdapSortKey("cn") };
                LdapSortControl ldapSortControl = new LdapSortControl(ldapSortKeys, true);

                // The connection's constraints are overwritten, so these controls also apply to
                // later searches on the same connection.
                var constraint = ldapConnection.SearchConstraints;
                constraint.SetControls(new LdapControl[] { vlvRequestControl, ldapSortControl });

                ldapConnection.Constraints = constraint;

                // Subtree search under the synced group's distinguished name for computer objects,
                // returning all attributes.
                var ouDevices = ldapConnection.Search(entry.DistinguishedName, LdapConnection.ScopeSub, searchFilter, null, false);

                while (ouDevices != null && ouDevices.HasMore())
                {

                    try
                    {
                        // Sucessfully return result from directory server
                        Guid tempGroupId = entry.Id;

                        LdapEntry nextEntry = ouDevices.Next();
                        LdapAttributeSet attributeSet = nextEntry.GetAttributeSet();
                        var userAccountControlValue = attributeSet.ContainsKey("userAccountControl") ? attributeSet.GetAttribute("userAccountControl")?.StringValue : null;
                        // A missing userAccountControl counts as disabled. A present value is
                        // parsed into the flags enum.
                        LdapUserAccountControlType userAccountControl = userAccountControlValue == null ? LdapUserAccountControlType.ACCOUNTDISABLE : Enum.Parse<LdapUserAccountControlType>(userAccountControlValue);
                        // A missing name gives an empty computer name. A missing dNSHostName
                        // likewise gives an empty FQDN, not null.
                        var cn = attributeSet.ContainsKey("name") ? attributeSet.GetAttribute("name")?.StringValue : "";
                        List<DeviceIdentifierDto> deviceIdentifiers = new List<DeviceIdentifierDto>()
                        {
                            new DeviceIdentifierDto() { Id = Guid.NewGuid(), Type = DeviceIdentifierType.ComputerName, Value = cn },
                            new DeviceIdentifierDto() { Id = Guid.NewGuid(), Type = DeviceIdentifierType.FullyQualifiedDomainName, Value = attributeSet.ContainsKey("dNSHostName") ? attributeSet.GetAttribute("dNSHostName")?.StringValue : "" }
                        };

                        // Every entry's FQDN is recorded, including disabled ones, and the list
                        // later marks which devices the directory still holds.
                        fullyQualifiedDomainNames.Add(deviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName)?.Value);

                        var distinguishedName = attributeSet.ContainsKey("distinguishedName") ? attributeSet.GetAttribute("distinguishedName").ToString() : "";

                        // Reversing makes the walk go from the root side down. Example:
                        // CN=pc1,OU=Sales,OU=Europe,DC=corp,DC=local yields europe under the
                        // current group, then sales under europe. Names are stored lowercased.
                        var pathOf = distinguishedName.Split(',', StringSplitOptions.RemoveEmptyEntries);

                        Array.Reverse(pathOf);

                        foreach (var entryString in pathOf)
                        {
                            var pathOfEntry = entryString.ToLower().Split('=');

                            if (pathOfEntry[0].Contains("ou"))
                            {
                                // Groups are matched by parent and lowercased name, so the same OU
                                // name under different parents yields different groups.
                                var found = _context.Groups.FirstOrDefault(x => x.ParentId == tempGroupId && x.Name == pathOfEntry[1]);

                                if (found == null)
                                {
                                    //Group is not found Create Entry
                                    var newEntry = new Group()
                                    {
                                        Id = Guid.NewGuid(),
                                        Name = pathOfEntry[1],
                                        ParentId = tempGroupId,
                                        CreatedByUserId = user == null ? Guid.Empty : user.Id,
                                        IsSyncToLDAP = true
                                    };

                                    tempGroupId = newEntry.Id;
                                    _context.Groups.Add(newEntry);

                                    // Saved immediately, so the next entry in the same OU finds
                                    // this group through the query instead of creating a second
                                    // one.
                                    _context.SaveChanges();

                                    //Add Permitted group
                                    if (user != null)
                                    {
                                        await AddPermittedGroup(_context, checkUserAdminResponse, user, tempGroupId);
                                    }
                                }
                                else
                                {
                                    tempGroupId = found.Id;

                                    //Add Permitted group
                                    if (user != null)
                                    {
                                        await AddPermittedGroup(_context, checkUserAdminResponse, user, tempGroupId);
                                    }
                                }
                            }
                        }

                        // Only the FQDN takes part in matching, compared case-insensitively.
                        var currentDevice = await FindDeviceAsync(devices, deviceIdentifiers);

                        if (currentDevice == null && deviceIdentifiers.Any(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName && x.Value != null))
                        {
                            // A disabled account with no known device is skipped entirely, and
                            // continue moves on to the next search result.
                            if (userAccountControl.HasAny(LdapUserAccountControlType.ACCOUNTDISABLE))
                            {
                                continue;
                            }

                            var newDevice = new Device()
                            {
                                Name = cn,
                                PlatformName = attributeSet.ContainsKey("operatingSystemVersion") ? attributeSet.GetAttribute("operatingSystem")?.StringValue : "0",
                                PlatformVersion = attributeSet.ContainsKey("operatingSystemVersion") ? GetPlatformversion(attributeSet.GetAttribute("operatingSystemVersion")?.StringValue) : "-",
                                PlatformServicePack = attributeSet.ContainsKey("operatingSystemServicePack") ? ((Dictionary<string, LdapAttribute>)attributeSet)["operatingSystemServicePack"].StringValue : null,
                                PlatformType = DevicePlatform.Undefined,
                                GroupId = tempGroupId
                            };

                            // The identifiers keep the Ids generated above and are linked to the
                            // new device's Id.
                            foreach (var deviceIdentifier in deviceIdentifiers)
                            {
                                newDevice.DeviceIdentifiers.Add(new DeviceIdentifier()
                                {
                                    Id = deviceIdentifier.Id,
                                    Type = deviceIdentifier.Type,
                                    Value = deviceIdentifier.Value,
                                    DeviceId= newDevice.Id
                                });
                            }
                            _context.Devices.Add(newDevice);
                            await _context.SaveChangesAsync();

                            // Requests a Windows agent install in English for this single new
                            // device.
                            if (isInstallAppsOnNewDevices)
                            {
                                var installAppDto = new InstallSoftwareDto();
                                var selectedDeviceIds = new List<Guid>();
                                selectedDeviceIds.Add(newDevice.Id);
                                installAppDto.SelectedDevices = selectedDeviceIds;
                                installAppDto.AgentType = AgentType.Windows;
                                installAppDto.Language = Language.English;
                                await DevicesHelper.InstallSoftware(_context, installAppDto, null);
                            }

                            devices.Add(newDevice);
                            // The device is already saved above, so this extra save every 100 new
                            // devices only flushes other pending changes.
                            entryCount = entryCount + 1;
                            if (entryCount == 100)
                            {
                                entryCount = 0;
                                await _context.SaveChangesAsync();
                            }

                            newDevice = null;
                        }
                        else if (currentDevice != null)
                        {
                            var fullyQualifiedDomainName = deviceIdentifiers.FirstOrDefault(y => y.Type == DeviceIdentifierType.FullyQualifiedDomainName).Value;

                            // This queries the database rather than the in-memory list, so it also
                            // sees devices saved earlier in this run.
                            var devicesFound = _context.DeviceIdentifiers.Where(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName && x.Value == fullyQualifiedDomainName && x.Device != null).Select(x => x.Device);
                            
                            // When several devices share this FQDN, the ones with no agents are
                            // removed as duplicates. The matched device is kept.
                            if (devicesFound.Count() > 1)
                            {
                                // The matched device and any device with agents are excluded, so
                                // only agentless copies are removed.
                                devicesFound = devicesFound.Where(x => !x.Agents.Any() && x.Id != currentDevice.Id);
                                
                                _context.Devices.RemoveRange(devicesFound);
                                _context.SaveChanges();
                            }

                            response = true;

                            // The device moves to the group of the deepest OU in its path, or
                            // stays under the synced group when there is none.
                            currentDevice.GroupId = tempGroupId;

                            // A disabled account removes the device only when it has no agent. A
                            // device with an agent is kept in its new group.
                            if (userAccountControl.HasAny(LdapUserAccountControlType.ACCOUNTDISABLE))
                            {
                                var foundAgent = await _context.Agents.FirstOrDefaultAsync(x => x.DeviceId == currentDevice.Id);
                                if (foundAgent == null)
                                {
                                    _context.Devices.Remove(currentDevice);
                                }
                            }
                        }
                    }
                    catch (LdapException ex)
                    {
                        // The failure is counted and the loop goes on to the next result of the
                        // same page.
                        errorCount = errorCount + 1;
                        if (user != null)
                        {
                            ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum());
                        }
                        Console.WriteLine("Error: " + ex.LdapErrorMessage);
                    }
                }

                var responseControls = ouDevices.ResponseControls;
                var vlvResponseFound = false;
                if (responseControls != null)
                {
                    foreach (LdapControl ctrl in responseControls)
                    {
                        // Only the control with this Id is parsed as a virtual list response. It
                        // advances the window by pageSize + 1, so starts run 1, 12, 23, each
                        // covering the start plus 10 after it.
                        if (ctrl.Id == "2.16.840.1.113730.3.4.10")
                        {
                            vlvResponseFound = true;
                            var vlvResponseControl = new LdapVirtualListResponse(ctrl.Id, ctrl.Critical, ctrl.GetValue());
                            pageNumber = pageNumber + (pageSize + 1);
                            // With a content count of 25, totalTracked goes 10, 20, 30, and the
                            // loop ends after the third page.
                            totalResults = vlvResponseControl.ContentCount;
                            totalTracked = totalTracked + pageSize;
                        }

                    }
                    // If no response controls are returned, ouDevices is kept and totalTracked
                    // does not grow. Without a virtual list view response, paging stops after this page.
                    ouDevices = null;
                }

                // Without a virtual list response there is no content count to page by, so the
                // loop ends.
                if (!vlvResponseFound)
                {
                    break;
                }

            } while (totalTracked <= totalResults);

            // Saves group moves and removals still pending from the last page.
            await _context.SaveChangesAsync();

            // Candidates come from the in-memory list, including devices added during this run,
            // and only those with an FQDN identifier and no agents.
            var devicesHasFQDN = devices.Where(x => x.DeviceIdentifiers.Any(a => a.Type == DeviceIdentifierType.FullyQualifiedDomainName) && !x.Agents.Any());
            RemoveDeviceNotInLdap(_context, devicesHasFQDN.Select(x => x.DeviceIdentifiers), fullyQualifiedDomainNames, entry.DistinguishedName);
        }
        catch (Exception ex)
        {
            throw;
        }

        return response;
    }

    private static async Task AddPermittedGroup(ValvarelDbContext _context, UserHelperResponse checkUserAdminResponse, User user, Guid tempGroupId)
    {
        //Add Permitted group
        if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
        {
            //check if the group is already added for current login user
            var foundPermittedGroup = await _context.PermittedGroups.FirstOrDefaultAsync(x => x.GroupId == tempGroupId && x.UserId == user.Id);

            if (foundPermittedGroup != null)
            {
                return;
            }

            await _context.PermittedGroups.AddAsync(new PermittedGroup(user.Id, user.Id, tempGroupId));
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Turns the distinguished name into a dotted suffix, then deletes each candidate whose FQDN
    /// ends with that suffix but was not seen in this sync. Example: OU=Sales,DC=corp,DC=local
    /// gives Sales.corp.local.
    /// </summary>
    private static void RemoveDeviceNotInLdap(ValvarelDbContext _context, IEnumerable<ICollection<DeviceIdentifier>> ldapDevices, List<string> qualifiedDomainNames, string distinguishedName)
    {
        var path = distinguishedName.Split(",", StringSplitOptions.None);
        var removeDevices = string.Empty;
        foreach (var entry in path)
        {
            if (!string.IsNullOrEmpty(entry))
            {
                // Drops a fixed three characters, matching two-letter keys such as OU= and DC=.
                var value = entry.Substring(3, entry.Length - 3);
                
                if(string.IsNullOrEmpty(removeDevices)) {
                    removeDevices = value;
                }
                else {
                    removeDevices = removeDevices + "." + value;
                }
            }
        }

        foreach (var deviceIdentifiers in ldapDevices)
        {
            // The caller passes only devices that have an FQDN identifier, so one is found here.
            var qualifiedDomainName = deviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName);

            if (qualifiedDomainName.Value != null && qualifiedDomainName.Value.EndsWith(removeDevices) && !qualifiedDomainNames.Any(x => x == qualifiedDomainName.Value))
            {
                _context.Devices.RemoveRange(_context.Devices.Where(x => x.Id == qualifiedDomainName.DeviceId));
            }
        }
        // All removals are committed in one save.
        _context.SaveChanges();
    }

    private static string GetPlatformversion(string version)
    {
        if (string.IsNullOrEmpty(version))
        {
            return "-";
        }

        // Example: "10.0 (19045)" loses its spaces, turns "(" into "." and drops ")", giving
        // "10.0.19045".
        return version.Replace(" ", "").Replace("(", ".").Replace(")", "").Trim();
    }

    /// <summary>
    /// Collects the non-null identifiers in priority order, but only the FQDN is compared. It
    /// returns null when there are no identifiers or no match, and the first matching device in
    /// list order otherwise. An empty FQDN is non-null, so it can match devices stored with an
    /// empty FQDN.
    /// </summary>
    private static async Task<Device?> FindDeviceAsync(ICollection<Device> devices, IEnumerable<DeviceIdentifierDto>? deviceIdentifiers)
    {
        if (deviceIdentifiers == null)
        {
            return null;
        }

        DeviceIdentifierType[] identifiers = new DeviceIdentifierType[]
        {
            DeviceIdentifierType.HardwareSerialNumber,
            DeviceIdentifierType.FullyQualifiedDomainName,
            DeviceIdentifierType.ComputerName,
            DeviceIdentifierType.Imei,
        };


        var identifiersToCheck = new List<DeviceIdentifierDto>();
        foreach (var identifierType in identifiers)
        {
            var identifier = deviceIdentifiers.FirstOrDefault(x => x.Type == identifierType);
            if (identifier != null && identifier.Value != null)
            {
                identifiersToCheck.Add(identifier);
            }
        }

        if (identifiersToCheck.Count == 0)
        {
            return null;
        }


        var devicesFound = new List<Device>();

        foreach (var deviceIdentifier in identifiersToCheck)
        {
            if (deviceIdentifier.Type == DeviceIdentifierType.FullyQualifiedDomainName) //We will check QualifierdDomainName
            {
                devicesFound = devices.Where(d => d.DeviceIdentifiers.Any(x => x.Type == deviceIdentifier.Type && string.Equals(x.Value, deviceIdentifier.Value, StringComparison.OrdinalIgnoreCase))).ToList();
            }
        }

        // When several devices share the FQDN, the one earliest in the list wins.
        var entry = devicesFound.FirstOrDefault();

        return entry;
    }
}
