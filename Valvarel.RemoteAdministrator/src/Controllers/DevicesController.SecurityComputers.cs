/*
 * Builds the paged device list for the security computers page from query-string filters. It
 * checks the user's page permission and collects the hosts of other type-2 servers. It then
 * narrows an EF Core device query by permitted groups, device type, product, version, target group
 * and partner groups, and projects it to DeviceListDto rows. For the network group it instead
 * lists hosts found by NetworkEnumerator and matches each one to an agent by IPv4 address. The
 * rows are paged through DataTableQuery, and any row whose address equals a collected host is
 * marked as a distribution point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;

// ReSharper disable once CheckNamespace
namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class DevicesController : Controller
    {
        /// <summary>
        /// Every filter comes from Request.Query rather than from method parameters; the permission
        /// check runs before any of them is read.
        /// </summary>
        private async Task<IActionResult> GetList()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.SecurityComputers);

            var isOnlySecurityAppInstalledDevicesValue = Request.Query["isOnlySecurityAppInstalledDevices"];
            var isOnlySecurityAppInstalledDevices = ObjectParser.ParseBoolean(isOnlySecurityAppInstalledDevicesValue.ToString());
            
            var isVersionControlValue = Request.Query["isVersionControl"];
            var isVersionControl = ObjectParser.ParseBoolean(isVersionControlValue.ToString());
            
            var valvarelHost = ValvarelWebHost.GetHostAndPort();
            var agentHost = ValvarelWebHost.GetAgentServiceHostAndPort();

            var hosts = new List<string>();
            // Type-2 servers are the candidate distribution points; this web host, the agent
            // service host and the update URL are left out so they are never marked.
            var valvarelServers = await _context.ValvarelServers.AsNoTracking()
                .Where(x => x.Type == 2 && x.Host != valvarelHost && x.Host != agentHost && x.Host != ValvarelWebHost.GetUpdateUrl()).ToListAsync();
            
            foreach (var server in valvarelServers)
            {
                // Only the host part is kept, because it is later compared with each device's
                // HostAddress.
                var host = server.Host.HostOfAddress();
                if (!string.IsNullOrEmpty(host))
                {
                    hosts.Add(host);
                }
            }

            // The query is only composed here; the database is not hit until the projection is
            // enumerated, either in the version-control loop or by DataTableQuery.
            var query = _context.Devices.Include(x => x.Agents).Include(x => x.User).Include(x => x.WindowsUpdates);
            IQueryable<Models.Device> devicesQuery = query.Include(x => x.DeviceIdentifiers);

            var userHelperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            // A non-empty message from the admin check ends the request with 400 carrying that
            // message.
            if (!string.IsNullOrEmpty(userHelperResponse.Message))
            {
                return BadRequest(userHelperResponse.Message);
            }

            // Users who are neither admin nor permitted see only devices in their permitted
            // groups; if the helper returns no expression, no group filter is added.
            if (!userHelperResponse.IsAdmin && !userHelperResponse.IsPermitted)
            {
                var expression = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                if (expression != null)
                {
                    devicesQuery = devicesQuery.Where(expression);
                }
            }

            var deviceTypeDataValue = Request.Query["deviceType"];
            var deviceTypeData = deviceTypeDataValue.ToString();
            // deviceType is required; an empty value returns 400 before any further filtering.
            if (string.IsNullOrEmpty(deviceTypeData))
            {
                return BadRequest();
            }

            deviceTypeData = deviceTypeData.Trim();

            // An unrecognised value falls back to DeviceType.Default, which adds no platform
            // filter.
            var deviceType = deviceTypeData.ParseEnum(DeviceType.Default);

            switch (deviceType)
            {
                case DeviceType.AllDesktops:
                    // Platform types 1 and 2 count as desktops; Servers is their complement, so
                    // tablets (3) and mobiles (5) also pass the Servers filter.
                    devicesQuery = devicesQuery.Where(x => (int)x.PlatformType == 1 || (int)x.PlatformType == 2);
                    break;
                case DeviceType.Servers:
                    devicesQuery = devicesQuery.Where(x => (int)x.PlatformType != 1 && (int)x.PlatformType != 2);
                    break;
                case DeviceType.Mobiles:
                    devicesQuery = devicesQuery.Where(x => (int)x.PlatformType == 5);
                    break;
                case DeviceType.Tablets:
                    devicesQuery = devicesQuery.Where(x => (int)x.PlatformType == 3);
                    break;
                case DeviceType.Default:
                    break;
            }

            var groupIdValue = Request.Query["groupId"];
            var groupId = ObjectParser.ParseGuid(groupIdValue.ToString());

            var productIdValue = Request.Query["productId"];
            var productId = productIdValue.ToString();
            
            var productVersionValue = Request.Query["productVersion"];
            var productVersion = productVersionValue.ToString().Trim();
            
            // An agent type of Default from the product id means no agent filter is added.
            var agentType = ProductInfo.GetAgentType(productId);

            if (agentType != AgentType.Default)
            {
                devicesQuery = devicesQuery.Where(x => x.Agents.Any(type => (int)type.Type == (int)agentType));
            }

            if (productId == ProductInfo.RemoteAdministrator.Id.ToString() || productId == ProductInfo.LogServer.Id.ToString())
            {
                // For these two products, only devices with a nonzero PlatformProductType are
                // kept.
                devicesQuery = devicesQuery.Where(x => (int)x.PlatformProductType != 0);
            }

            if (!string.IsNullOrEmpty(productVersion))
            {
                // The trimmed version must equal an agent's AntivirusEngineVersion exactly, and
                // the matches are ordered newest first.
                devicesQuery = devicesQuery.Where(x => x.Agents.Any(version => version.AntivirusEngineVersion == productVersion)).OrderByDescending(x => x.CreationTime);
            }

            // The network group skips the rest of the database filtering; its rows come from the
            // live network enumeration, not from the device query built above.
            if (groupId == GroupIdentifiers.Network)
            {
                var networkEnumerator = new NetworkEnumerator();
                // A host's first IPv4 address becomes its HostAddress for the agent lookup; a host
                // with only IPv6 addresses gets null here.
                var data = networkEnumerator.Select(x => new
                {
                    x,
                    defaultAddress = x.HostAddresses.FirstOrDefault(h => h.AddressFamily == AddressFamily.InterNetwork)
                }).Select(a => new
                {
                    a.x.Id,
                    a.x.Name,
                    HostAddresses = a.x.HostAddresses.Select(h => h.ToString()).ToArray(),
                    HostAddress = a.defaultAddress?.ToString(),
                    HostAddressesIpV4 = a.x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetwork).Select(h => h.ToString()).ToArray(),
                    HostAddressesIpV6 = a.x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetworkV6).Select(h => h.ToString()).ToArray(),
                    a.x.LastSeenTime
                }).ToArray();
                
                // One agent query runs per host. UUID uses the agent's DeviceId when one matches
                // and otherwise the enumerated Id, and IsNotifyAllowed is the inverse of
                // NotificationState.
                var result = data.Select(x => new
                {
                    x,
                    agent = _context.Agents.FirstOrDefault(agent => agent.Device.HostAddress == x.HostAddress)
                }).Select(a => new
                {
                    UUID = a.agent?.DeviceId ?? a.x.Id,
                    DeviceName = a.x.Name,
                    HostAddress = a.x.HostAddress,
                    IsInstalled = a.agent != null,
                    IsNotifyAllowed = a.agent != null && !a.agent.NotificationState,
                    IsExternalDriveManagementAllowed = a.agent != null && a.agent.IsExternalDriveManagementAllowed,
                    LastConnectionUtcTime = a.x.LastSeenTime,
                    IsOutOfDate = a.agent != null && a.agent.State == AgentState.UpdateNeeded
                }).ToArray();

                // DataTableQuery.Execute runs synchronously; Task.FromResult only wraps its result
                // for the await.
                var grid = await Task.FromResult(DataTableQuery.Execute(this, result.AsQueryable(), x => x));
                return Ok(grid);
            }

            var userColumnInfo = await _context.UserColumnInfos.FirstOrDefaultAsync(x => x.UserId == user.Id);

            
            // The target-group filter is applied here, after the network branch has already
            // returned.
            devicesQuery = await DevicesHelper.CheckGroupDevice(_context, devicesQuery, groupId);

            var partnerPermittedGroupIds = new List<Guid>();
            try
            {
                // Any failure while reading the partner's groups ends the request with 400
                // carrying the exception message.
                partnerPermittedGroupIds = (List<Guid>) await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }


            // An empty list applies no restriction. A non-empty list keeps only devices whose
            // GroupId is in it, for example the devices of two partner groups.
            if (partnerPermittedGroupIds is { } && partnerPermittedGroupIds.Any())
            {
                devicesQuery = devicesQuery.Where(x => partnerPermittedGroupIds.Contains((Guid)x.GroupId));
            }


            // AsSplitQuery makes EF Core load the included collections with separate SQL queries
            // instead of one joined query.
            var query2 = devicesQuery != null ? devicesQuery.AsSplitQuery() : null;
            devicesQuery = query2;

            var list = _mapper.ProjectTo<DeviceListDto>(devicesQuery.AsNoTracking());
            if (isOnlySecurityAppInstalledDevices.Value)
            {
                list = list.Where(x => x.IsSecurityAppInstalled);
            }

            // Enumerating list runs the database query here. The version check is then done in
            // memory, and list becomes an in-memory sequence that DataTableQuery pages in memory.
            if (isVersionControl.Value)
            {
                var dtos = new List<DeviceListDto>();
                foreach (var dl in list)
                {
                    // A row is kept only when its parsed AppVersion is at least
                    // MinAppVersionForSuperAgent.
                    if (DevicesModelHelper.GetVersion(dl.AppVersion) >= GeneralVariables.MinAppVersionForSuperAgent)
                    {
                        dtos.Add(dl);
                    }
                }

                list = dtos.AsQueryable();
            }
           

            try
            {
                // Only grid.PagedRows, the rows of the current page, are later marked as
                // distribution points.
                var grid = DataTableQuery.Execute(this, list, x => x);

                if (hosts.Any())
                {
                    foreach (var host in hosts)
                    {
                        try
                        {
                            // Matching is exact string equality between the stored HostAddress and
                            // the host part taken from the server address.
                            var data = grid.PagedRows.Where(x => x.HostAddress == host);
                            foreach (var ip in data)
                            {
                                if (ip != null)
                                {
                                    ip.IsDistPoint = true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The message for a failed host is built and then discarded, and the
                            // loop moves on to the next host.
                            e.GetExceptionMessage(Language.English);
                        }
                    }

                }
                
                return Ok(grid);
            }
            catch (Exception)
            {
                // Any failure while paging returns a bare 400 with no message.
                return BadRequest();
            }
        }
    }
}
