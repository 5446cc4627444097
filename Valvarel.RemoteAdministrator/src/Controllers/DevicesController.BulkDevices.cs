/*
 * Serves a filtered, paged list of devices and a CSV export of that list. Get and ListPost each
 * look up the signed-in user and keep only devices in groups that user may see. They pair each
 * device with a matching agent row, then sort and page the rows in memory. Finally they append all
 * matching mobile MDM devices, unpaged, and return combined totals. ExportBulk reuses Get with
 * paging widened to one page and passes the rows to the export service. GetGroup builds a group
 * tree with HTML titles, adds fixed nodes, and for some users adds one node per managed user.
 */
using System.Buffers;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Configuration;
using Valvarel.RemoteAdministrator.Common.Exceptions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.DataContracts.AndroidMdm;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class DevicesController : Controller
    {
        [HttpPost("bulk/export")]
        [Authorize(Policy = ApplicationConstants.SecurityPolicies.View)]
        public async Task<IActionResult> ExportBulk([FromBody] DeviceFilterInputModel data)
        {
            // The largest page size and the first page go to Get, so the export is built from
            // every row the filter in Get returns.
            data.DisplayLength = int.MaxValue;
            // DisplayStart is used as a page index rather than a row offset, so 0 makes Get skip
            // nothing. With DisplayLength at int.MaxValue the skip is 0 * int.MaxValue = 0 and the
            // take is unlimited.
            data.DisplayStart = 0;

            var result = await Get(data);

            // Any non-OK result from Get, such as an error status, is passed straight back to the
            // caller and no file is built.
            if (result is not OkObjectResult okResult)
            {
                return result;
            }

            var deviceList = ((List<BulkDevicesListDto>)((DataTableQueryResult<object>)okResult.Value!).Values)
                .Select(vm =>
                {
                    // Shifts the stored numeric type down by 100 before export, so a stored value
                    // of 101 is written as AgentType 1. Rows with no type stay null.
                    vm.Type = vm.Type.HasValue ? (AgentType)((int)vm.Type.Value - 100) : null;

                    return vm;
                })
                .AsQueryable();

            var exceptColumns = Array.Empty<string>();
            // The AgentId and GroupId columns are left out of the file when the principal is not
            // an ApplicationUser. They are also left out for a non-admin user who has a PartnerId.
            // Admins, and non-admins with no partner, get every column.
            if (User is not ApplicationUser appUser || (!appUser.IsAdmin && appUser.PartnerId != null))
            {
                exceptColumns = EntityClassColumnNamesBuilder.Build<BulkDevicesListDto>(
                    x => x.AgentId,
                    x => x.GroupId);
            }

            var stream = _exportService.BuildFile(deviceList, ReportFormats.Csv, exceptColumns);

            // The CSV comes back zipped, and the file name carries the current UTC date in
            // year-month-day form.
            return File(stream, "application/zip", $"Devices_Export_{DateTime.UtcNow:yyyy-MM-dd}.zip");
        }

        [HttpGet("Group")]
        [AllowAnonymous]
        [ResponseCache(CacheProfileName = ApplicationConstants.CacheProfiles.ThreeHours)]
        [ProducesResponseType(typeof(GroupTreeNode), 200)]
        public async Task<GroupTreeNode?> GetGroup(CancellationToken cancellationToken = default)
        {
            // The endpoint allows anonymous calls, so a request with no user name gets a null body
            // instead of a tree.
            if (String.IsNullOrEmpty(User.Identity!.Name))
            {
                return null;
            }

            var user = await _userManager.FindByNameAsync(User.Identity!.Name!);
            // Only groups the user may see end up in the tree. This id list drives both the flat
            // group list and the tree built on the next lines.
            var groupFilterIds = _userService.GetVisibleGroupIds(user!).Select(x => x.Id).ToList();

            var groups = _context.Groups.Where(g => groupFilterIds.Contains(g.Id)).ToList();

            var groupsTree = _groupService.BuildGroupTree(_context.Groups.Where(g => groupFilterIds.Contains(g.Id)));

            var allNode = new GroupTreeNode
            {
                Id = "All",
                Title = "All",
                Groups = groupsTree.ToArray(),
            };

            var silentNode = new GroupTreeNode
            {
                Id = DeviceQueryList.SilenceGroup.ToString(),
                Title = "<span style=\"color:#fd397a; margin-left: 10px\"><i class=\"kt-menu__link-icon flaticon2-bell-alert\" style=\"font-size: 14px\"></i> Quiet</span>",
                Groups = new GroupTreeNode[] { },
                ClientSideTitle = "Quiet"
            };

            // Single throws unless exactly one visible group has no partner and has the ungrouped
            // name. A user who cannot see that group therefore gets an exception, not a tree.
            var ungroupedId = groups.Single(g => g.PartnerId == null && g.Name == ApplicationConstants.UNGROUPED_GROUP_NAME).Id;
            var ungroupedNode = new GroupTreeNode
            {
                Id = ungroupedId.ToString(),
                Title = "<span style=\"color:red\">UNGROUPED</span>",
                Groups = new GroupTreeNode[] { },
                ClientSideTitle = ApplicationConstants.UNGROUPED_GROUP_NAME
            };

            var iOsNode = new GroupTreeNode
            {
                Id = "49",
                Title = "<span><i class=\"kt-menu__link-icon flaticon-digital-marketing\" style=\"font-size: 14px; margin-left: 10px\"></i> iOS</span>",
                Groups = new GroupTreeNode[] { },
                ClientSideTitle = "IOSMDM"
            };

            var androidNode = new GroupTreeNode
            {
                Id = "48",
                Title = "<span ><i class=\"kt-menu__link-icon flaticon2-phone\" style=\"font-size: 14px; margin-left: 10px\"></i> Android</span>",
                Groups = new GroupTreeNode[] { },
                ClientSideTitle = "AndroidMDM"
            };

            // Gives the root's children this order: ungrouped, quiet, the built tree, iOS, then
            // Android. Prepend puts each node in front, so the later Prepend call (ungrouped) ends
            // up first.
            allNode.Groups = allNode.Groups.Prepend(silentNode).Prepend(ungroupedNode).Append(iOsNode).Append(androidNode).ToArray();
            
            // Users whose visibility is ManagingUsers get the tree without the per-user nodes
            // added below.
            if (user.DataVisibility == DataVisibilityOptions.ManagingUsers)
            {
                return allNode;
            }

            // Because of the order set above, the first child that is neither the iOS nor the
            // Android node is the ungrouped node. Reordering the Prepend calls changes which node
            // receives the managed users.
            var rootNode = allNode.Groups.First(x => x.Id != iOsNode.Id && x.Id != androidNode.Id);

            // Loads users managed by the current user that have at least one assigned group, with
            // their groups included so each subtree can be built in memory.
            var managedUsers = _context.Users.Include(x => x.AssignedGroups).
                Where(x => x.ManagedBy == user.Id).
                Where(x => x.AssignedGroups.Count != 0).
                ToList();

            foreach (var managedUser in managedUsers)
            {
                // Each managed user becomes a child with an empty Id, the user's full name as
                // title, a tree of that user's assigned groups, and the user id. Re-creating the
                // array on each pass keeps Groups as an array.
                rootNode.Groups = rootNode.Groups.Append(new GroupTreeNode()
                {
                    Id = string.Empty,
                    Title = managedUser.FullName,
                    Groups = _groupService.BuildGroupTree(managedUser.AssignedGroups).ToArray(),
                    IsManagedUser = true,
                    UserId = managedUser.Id
                }).ToArray();
            }

            return allNode;
        }

        [HttpPost]
        [Authorize(Policy = ApplicationConstants.SecurityPolicies.View)]
        public async Task<IActionResult> Get(DeviceFilterInputModel vm)
        {
            var user = await _userManager.FindByNameAsync(User.Identity!.Name!);
            // An unknown user name yields an empty table result with OK status rather than an
            // error.
            if (user == null)
            {
                return Ok(new DataTableQueryResult<BulkDevicesListDto>(new List<BulkDevicesListDto>()));
            }
            
            var filterByGroupsIds = await _userService.GetVisibleGroupIdsAsync(user);
            // Only whether this list has any entries matters here. The flag is passed to the
            // device filter and to the MDM filter below.
            var partnerPermittedGroupIds = await _userService.GetPartnerPermittedGroupIdsAsync(user);

            IQueryable<Device> deviceFilteredQuery = _context.Devices.
                Include(x => x.Agent).
                FilterBulkDevices(itemsPerPage: vm.DisplayLength, page: vm.DisplayStart, filterByGroupsIds,
                    columnInfos: vm.Columns, value: vm.sSearch,
                    platformCode: vm.SupportedPlatform, groupId: vm.GroupId, filterType: vm.DeviceFilterType,
                    isFieldAgent: vm.IsFieldAgent, hasAgent: vm.HasAgent,
                    hasNotes: vm.HasNotes, ipOrHostName: vm.IpOrHostName, lastSeen: vm.LastSeen, online: vm.Online,
                    pendingPackages: vm.PendingPackages, browserType: vm.Browser, executableType: vm.Executable,
                    isNetworkDevice: vm.IsNetworkDevice, isUpToDate: vm.IsUpToDate, isPartnerPermitted: partnerPermittedGroupIds.Any());

            List<string> hostAddresses = deviceFilteredQuery.
                SelectMany(d => d.Agent).
                Select(a => a.HostAddress).
                ToList();

            // These four values are attached as agentOptions to every row that has no agent.
            // productVersion is read from a request header and is null when the header is absent.
            string valvarelHost = _valvarelHostAddressResolver.ResolveHostAddress(Request);
            string agentHost = _valvarelHostAddressResolver.ResolveAgentHostAddress(Request);
            AgentType agentType = vm.AgentType;
            string productVersion = (Request.Headers[ApplicationConstants.CurrentVersionKey.ToString()]).FirstOrDefault()!;

            // The first Select runs in the database and fetches only the listed columns. ToList
            // then loads every filtered device, and each later step runs in memory. That includes
            // one Agents query per device, matching on a shared IP address and the same device
            // name.
            var list = deviceFilteredQuery.
                Select(x =>
                    new {
                        x.Id,
                        x.Name,
                        x.OperatingSystem,
                        x.HostAddresses,
                        HostAddress = x.HostAddresses.FirstOrDefault(),
                        x.Platform,
                        x.Version,
                        x.LastSeenTime
                    }).
                ToList().
                Select(x => new {
                    x,
                    agent = _context.Agents.FirstOrDefault(a => x.HostAddresses.Contains(a.HostAddressIpAddress) && a.Device.Name == x.Name)
                }).
                Select(f =>
                {
                    // A thumbprint is read only for Android devices with a Kiosk OS type whose OS
                    // raw name does not contain the fixed marker string (compared ignoring case).
                    // When OperatingSystem is null the Kiosk check fails, so the result is null.
                    string? thumbprint = f.x.Platform == OSPlatformCode.Android &&
                                        (f.x.OperatingSystem == null || f.x.OperatingSystem?.RawName.ContainsIgnoreCase("Prinova") == false) &&
                                        f.x.OperatingSystem?.Type == OperatingSystemType.Kiosk ?
                                        ((AndroidDevicePlatformAndVersion)f.x.Version).Thumbprint : null;

                    // Id prefers the matched agent's DeviceId and falls back to the device's own
                    // Id. Notification is true only when an agent exists and its NotificationState
                    // is false.
                    return new
                    {
                        Id = f.agent?.DeviceId ?? f.x.Id,
                        Name = f.x.Name,
                        HostAddress = f.x.HostAddress,
                        Agent = (f.agent != null),
                        Notification = (f.agent != null && !f.agent.NotificationState),
                        ExternalStorage =
                            (f.agent != null && f.agent.IsExternalDriveManagementAllowed),
                        LastSeenTime = f.x.LastSeenTime,
                        MDM = false,
                        agentOptions = (f.agent == null)
                            ? new
                            {
                                valvarelHost,
                                agentHost,
                                agentType,
                                productVersion
                            }
                            : null,
                        thumbprint = thumbprint
                    };
                }).
                OrderByColumn(vm.SortColumn, vm.Columns, vm.SortDirection).
                Skip((vm.DisplayStart ?? 0) * (vm.DisplayLength ?? 10)).
                Take(vm.DisplayLength ?? 10).
                ToList<object>();

            // MDM rows are active devices with a Mobile OS type on a non-desktop platform,
            // filtered by the visible groups and the partner flag. They bypass the search, column
            // and paging options in vm.
            var mdmQuery = _context.Devices.Where(x =>
                x.OperatingSystem!.Type == OperatingSystemType.Mobile && x.Platform != OSPlatformCode.Desktop &&
                x.State == DeviceState.Active).
                FilterBy(filterByGroupsIds, null, partnerPermittedGroupIds.Any());


            int mdmTotalCount = mdmQuery.Count();

            // When MDM devices exist, all of them are appended after the paged agent rows. So a
            // page can hold more than DisplayLength rows. These rows also carry an extra lowercase
            // notification field taken from BaseDeviceDetail.
            if (mdmTotalCount > 0)
            {
                list.AddRange(mdmQuery.Include(x => x.BaseDeviceDetail).AsEnumerable().Select(x =>
                    new
                    {
                        Id = x.Id,
                        Name = x.Name,
                        HostAddress = x.DeviceIpAddress,
                        Agent = false,
                        Notification = false,
                        ExternalStorage = false,
                        LastSeenTime = x.LastSeenTime,
                        MDM = true,
                        agentOptions = (object?)null,
                        thumbprint = x.Platform == OSPlatformCode.Android ? ((AndroidDevicePlatformAndVersion)x.Version).Thumbprint : null,
                        notification = x.BaseDeviceDetail?.NotificationMessage
                    }));
            }
            
            // Both totals are the unpaged filtered device count plus the MDM count. For example,
            // 120 filtered devices and 30 MDM devices give 150 for each total.
            var queryResult = new DataTableQueryResult<object>(list)
            {
                iTotalDisplayRecords = deviceFilteredQuery.Count() + mdmTotalCount,
                iTotalRecords = deviceFilteredQuery.Count() + mdmTotalCount
            };

            return Ok(queryResult);
        }

        //to get device model or not by max character length
        [NonAction]
        public string? GetMDMModel(string model)
        {
            // Splitting on commas checks only the first two parts. "ab,cd" and "ab,cd,efghij" are
            // returned unchanged, while "abcde" and "ab,cdefg" give null.
            try
            {
                string[] splitted = model.Split(",");

                if (splitted.Length > 1)
                {
                    if (splitted[0].Length <= 4 && splitted[1].Length <= 4)
                    {
                        return model;
                    }
                    return null;
                }
                else if (model.Length <= 4)
                {
                    return model;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception Ex)
            {
                // Any exception, including the one raised when model is null, makes the method
                // return null instead of failing the caller.
                return null;
            }
        }

        /// <summary>
        /// Works like Get, with three differences. It passes ThreatId to the device filter but no
        /// partner flag. It only counts MDM devices marked Managed. It filters MDM devices by
        /// groups alone.
        /// </summary>
        [HttpPost("listPost")]
        [Authorize(Policy = ApplicationConstants.SecurityPolicies.View)]
        public async Task<IActionResult> ListPost(DeviceFilterInputModel vm, CancellationToken cancellationToken = default)
        {
            var user = await _userManager.FindByNameAsync(User.Identity!.Name!);
            if (user == null)
            {
                return Ok(new DataTableQueryResult<BulkDevicesListDto>(new List<BulkDevicesListDto>()));
            }
            
            // Unlike Get, no partner-permitted group ids are fetched, so neither the device filter
            // nor the MDM filter gets a partner flag.
            var filterByGroupsIds = await _userService.GetVisibleGroupIdsAsync(user);

            IQueryable<Device> deviceFilteredQuery = _context.Devices.
                Include(x => x.Agent).
                FilterBulkDevices(itemsPerPage: vm.DisplayLength, page: vm.DisplayStart, filterByGroupsIds,
                    columnInfos: vm.Columns, value: vm.sSearch,
                    platformCode: vm.SupportedPlatform, groupId: vm.GroupId, filterType: vm.DeviceFilterType,
                    threatId: vm.ThreatId,
                    isFieldAgent: vm.IsFieldAgent, hasAgent: vm.HasAgent,
                    hasNotes: vm.HasNotes, ipOrHostName: vm.IpOrHostName, lastSeen: vm.LastSeen, online: vm.Online,
                    pendingPackages: vm.PendingPackages, browserType: vm.Browser, executableType: vm.Executable,
                    isNetworkDevice: vm.IsNetworkDevice, isUpToDate: vm.IsUpToDate
                    );

            List<string> hostAddresses = deviceFilteredQuery.
                SelectMany(d => d.Agent).
                Select(a => a.HostAddress).
                ToList();

            string valvarelHost = _valvarelHostAddressResolver.ResolveHostAddress(Request);
            string agentHost = _valvarelHostAddressResolver.ResolveAgentHostAddress(Request);
            AgentType agentType = vm.AgentType;
            string productVersion = (Request.Headers[ApplicationConstants.CurrentVersionKey.ToString()]).FirstOrDefault()!;

            var list = deviceFilteredQuery.
                Select(x =>
                    new {
                        x.Id,
                        x.Name,
                        x.OperatingSystem,
                        x.HostAddresses,
                        HostAddress = x.HostAddresses.FirstOrDefault(),
                        x.Platform,
                        x.Version,
                        x.LastSeenTime
                    }).
                ToList().
                Select(x => new {
                    x,
                    agent = _context.Agents.FirstOrDefault(a => x.HostAddresses.Contains(a.HostAddressIpAddress) && a.Device.Name == x.Name)
                }).
                Select(f =>
                {
                    string? thumbprint = f.x.Platform == OSPlatformCode.Android &&
                                        (f.x.OperatingSystem == null ||
                                         f.x.OperatingSystem?.RawName.ContainsIgnoreCase("Prinova") == false) &&
                                        f.x.OperatingSystem?.Type == OperatingSystemType.Kiosk
                        ? ((AndroidDevicePlatformAndVersion)f.x.Version).Thumbprint
                        : null;

                    return new
                    {
                        Id = f.agent?.DeviceId ?? f.x.Id,
                        Name = f.x.Name,
                        HostAddress = f.x.HostAddress,
                        Agent = (f.agent != null),
                        Notification = (f.agent != null && !f.agent.NotificationState),
                        ExternalStorage = (f.agent != null && f.agent.IsExternalDriveManagementAllowed),
                        LastSeenTime = f.x.LastSeenTime,
                        MDM = false,
                        agentOptions = (f.agent == null)
                            ? new
                            {
                                valvarelHost,
                                agentHost,
                                agentType,
                                productVersion
                            }
                            : null,
                        thumbprint = thumbprint
                    };
                }).
                OrderByColumn(vm.SortColumn, vm.Columns, vm.SortDirection).
                Skip((vm.DisplayStart ?? 0) * (vm.DisplayLength ?? 10)).
                Take(vm.DisplayLength ?? 10).
                ToList<object>();

            // Adds x.Managed to the MDM conditions used in Get, so unmanaged mobile devices are
            // neither appended nor counted.
            var mdmQuery = _context.Devices.Where(x =>
                x.OperatingSystem!.Type == OperatingSystemType.Mobile && x.Platform != OSPlatformCode.Desktop &&
                x.State == DeviceState.Active && x.Managed);

            // Filters MDM devices by the visible group ids only, through FilterByGroups rather
            // than the FilterBy call used in Get.
            var filterdByGroups = mdmQuery.FilterByGroups(filterByGroupsIds);

            mdmQuery = filterdByGroups;
            
            int mdmTotalCount = mdmQuery.Count();

            if (mdmTotalCount > 0)
            {
                // As in Get, all matching MDM devices are appended after the current page of agent
                // rows without paging.
                list.AddRange(mdmQuery.Include(x => x.BaseDeviceDetail).AsEnumerable().Select(x =>
                    new
                    {
                        Id = x.Id,
                        Name = x.Name,
                        HostAddress = x.DeviceIpAddress,
                        Agent = false,
                        Notification = false,
                        ExternalStorage = false,
                        LastSeenTime = x.LastSeenTime,
                        MDM = true,
                        agentOptions = (object?)null,
                        thumbprint = x.Platform == OSPlatformCode.Android ? ((AndroidDevicePlatformAndVersion)x.Version).Thumbprint : null,
                        notification = x.BaseDeviceDetail?.NotificationMessage
                    }));
            }
            
            // Totals combine the unpaged filtered device count with the managed MDM count, so the
            // client can page through the agent rows while MDM rows repeat on every page.
            var queryResult = new DataTableQueryResult<object>(list)
            {
                iTotalDisplayRecords = deviceFilteredQuery.Count() + mdmTotalCount,
                iTotalRecords = deviceFilteredQuery.Count() + mdmTotalCount
            };

            return Ok(queryResult);
        }
    }
}
