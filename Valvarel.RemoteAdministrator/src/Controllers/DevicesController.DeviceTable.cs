/*
 * Builds the JSON for the device list table. It first checks that the caller may see the Devices
 * page. It then picks a base device query from the deviceFilterType query value and narrows it by
 * admin or permitted groups, platform, product, version, group, partner groups and threat, before
 * DataTableQuery pages and sorts it. A request for the network group is answered instead from a
 * live NetworkEnumerator scan, matched to agents by IPv4 address. The online and offline filters
 * run in memory on the projected DTOs, and update servers loaded first are used at the end to flag
 * paged rows as distribution points.
 */
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Authorization;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.Notification;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class DevicesController : Controller
    {
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            IQueryable<Device> query = null;
            bool licenseGroupChildrenExists = false;
            // Parsing ignores case, so "onlyinstalled" matches OnlyInstalled; text that names no
            // member, such as an empty value, makes Enum.Parse throw before any query runs.
            var deviceFilterType = (DeviceFilterType)Enum.Parse(typeof(DeviceFilterType), Request.Query["deviceFilterType"].ToString(), true);
            bool? isOnlySecurityAppInstalledDevices = ObjectParser.ParseBoolean(Request.Query["isOnlySecurityAppInstalledDevices"].ToString());

            // These two hosts, and the update URL, are left out of the distribution-point server
            // list built below.
            string valvarelHost = ValvarelWebHost.GetHostAndPort();
            string agentHost = ValvarelWebHost.GetAgentServiceHostAndPort();

            var valvarelServerUrlList = new List<string>();
            // Update servers whose host differs from this web host, the agent service host and
            // the update URL; their host names later mark rows as distribution points.
            var servers = await _context.ValvarelServers
            .Where(x => x.Type == ValvarelServerType.UpdateServer && x.Host != valvarelHost && x.Host != agentHost && x.Host != ValvarelWebHost.GetUpdateUrl())
            .AsNoTracking()
            .ToListAsync();

            foreach (var server in servers)
            {
                // Only the host part is kept, because it is compared with each row's HostAddress.
                var host = server.Host.HostOfAddress();
                if (!string.IsNullOrEmpty(host))
                {
                    valvarelServerUrlList.Add(host);
                }
            }

            // Default base for Undefined, OnlyOnline and OnlyOffline: every device row. NOLOCK
            // lets the read take no shared locks, so it may see uncommitted rows.
            query = _context.Devices.FromSqlRaw("Select * from Devices with (NOLOCK)");

            switch (deviceFilterType)
            {
                case DeviceFilterType.OnlyInstalled:
                    // Keeps devices that have at least one Agent row.
                    query = _context.Devices.FromSqlRaw(@"
                                    SELECT d.*
                                    FROM Devices d WITH (NOLOCK)
                                    WHERE EXISTS (
                                        SELECT 1
                                        FROM Agents a WITH (NOLOCK)
                                        WHERE a.DeviceId = d.Id
                                    )
                                ");
                    break;
                case DeviceFilterType.OnlyNotInstalled:
                    // Anti-join: a device with no matching agent gets a null a.Id and is kept.
                    query = _context.Devices.FromSqlRaw(@"
                                    SELECT d.*
                                    FROM Devices d WITH (NOLOCK)
                                    LEFT JOIN Agents a WITH (NOLOCK) ON d.Id = a.DeviceId
                                    WHERE a.Id IS NULL
                                ");
                    break;
                case DeviceFilterType.OnlyNonLicensed:
                    // True when any approved license has no groups attached; in that case the
                    // all-devices query from above stays in place.
                    licenseGroupChildrenExists = _context.Licenses
                    .Include(x => x.Groups)
                    .Where(x => x.Status == LicenseStatus.Approved)
                    .Any(y => y.Groups.Count == 0);

                    if (licenseGroupChildrenExists == true)
                    {
                        break;
                    }

                    // Ids of groups bound to an approved license are loaded into memory, so the
                    // Contains below can be sent to the database as a list of values.
                    var licenseGroupsNotLicensed = _context.Groups
                        .Include(x => x.License)
                        .Where(x => x.LicenseId != null && x.License.Status == LicenseStatus.Approved)
                        .Select(x => x.Id).ToList();

                    // Devices in one of those groups, with agents and user included; devices
                    // without a group are dropped.
                    query = _context.Devices
                        .Include(x => x.Agents)
                        .Include(x => x.User)
                        .Where(x => x.GroupId.HasValue && licenseGroupsNotLicensed.Contains((Guid)x.GroupId));
                    break;
                case DeviceFilterType.OnlyLicensed:
                    licenseGroupChildrenExists = _context.Licenses
                    .Include(x => x.Groups)
                    .Where(x => x.Status == LicenseStatus.Approved)
                    .Any(y => y.Groups.Count == 0);

                    if (licenseGroupChildrenExists == true)
                    {
                        // When an approved license has no groups, this filter yields an empty
                        // in-memory set, so every later Where also runs in memory.
                        query = Enumerable.Empty<Device>().AsQueryable();
                        break;
                    }

                    var licenseGroupsLicensed = _context.Groups
                        .Include(x => x.License)
                        .Where(x => x.LicenseId != null && x.License.Status == LicenseStatus.Approved)
                        .Select(x => x.Id).ToList();

                    // Devices in a group that is not tied to an approved license; devices without
                    // a group are dropped here too.
                    query = _context.Devices
                        .Include(x => x.Agents)
                        .Include(x => x.User)
                        .Where(x => x.GroupId.HasValue && !licenseGroupsLicensed.Contains((Guid)x.GroupId));
                    break;
                case DeviceFilterType.Undefined:
                case DeviceFilterType.OnlyOnline:
                case DeviceFilterType.OnlyOffline:
                    // These keep the all-devices base; online and offline are applied only after
                    // projection.
                    break;
                default:
                    // Reached for values Enum.Parse accepts but the enum doesn't define, for
                    // example a numeric text such as "42".
                    return BadRequest();
            }

            // CheckUserAdmin reports failures through Message, so a non-empty Message ends the
            // request with that text.
            var idr = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(idr.Message))
            {
                return BadRequest(idr.Message);
            }

            if (!idr.IsAdmin && !idr.IsPermitted)
            {
                // Users who are neither admin nor permitted see only devices in their permitted
                // groups; a null expression leaves the query unrestricted.
                var expr = ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                if (expr != null)
                {
                    query = query.Where(expr);
                }
            }

            var deviceType = Request.Query["deviceType"].ToString();

            // deviceType is required even though an unknown value is later accepted.
            if (string.IsNullOrEmpty(deviceType))
            {
                return BadRequest();
            }

            deviceType = deviceType.Trim();
            // An unknown deviceType falls back to Undefined and adds no platform filter.
            DeviceType deviceTypeTyped = deviceType.ParseEnum<DeviceType>(DeviceType.Undefined);

            switch (deviceTypeTyped)
            {
                case DeviceType.OnlyWindows:
                    query = query.Where(x => x.PlatformType == DevicePlatform.Windows);
                    break;
                case DeviceType.OnlyLinux:
                    // OnlyLinux keeps every platform other than Windows, so Android and macOS
                    // devices also match.
                    query = query.Where(x => x.PlatformType != DevicePlatform.Windows);
                    break;
                case DeviceType.Android:
                    query = query.Where(x => x.PlatformType == DevicePlatform.Android);
                    break;
                case DeviceType.Apple:
                    query = query.Where(x => x.PlatformType == DevicePlatform.MacOS);
                    break;
                case DeviceType.Undefined:
                default:
                    break;
            }

            Guid? groupId = ObjectParser.ParseGuid(Request.Query["groupId"].ToString());

            var productId = Request.Query["productId"].ToString();
            string productVersion = Request.Query["productVersion"].ToString().Trim();

            // An Undefined agent type, as returned for a productId it doesn't map, adds no agent
            // filter.
            AgentType agentType = ProductInfo.GetAgentType(productId);
            if (agentType != AgentType.Undefined)
            {
                query = query.Where(x => x.Agents.Any(type => type.Type == agentType));
            }

            // These two products also require a device platform product type other than Undefined.
            if (productId == ProductInfo.RemoteAdministrator.Id.ToString() || productId == ProductInfo.LogServer.Id.ToString())
            {
                query = query.Where(x => x.PlatformProductType != DevicePlatformProductType.Undefined);
            }

            if (!string.IsNullOrEmpty(productVersion))
            {
                // Sorting by newest creation time is applied only when a version is given.
                query = query.Where(x => x.Agents.Any(version => version.AntivirusEngineVersion == productVersion))
                    .OrderByDescending(x => x.CreationTime);
            }

            if (groupId.HasValue && groupId == GroupIdentifiers.Network)
            {
                // The enumerator lists hosts found on the network rather than device rows, so none
                // of the filters built above apply to this result.
                var networkEnumerator = new NetworkEnumerator();
                // Each scanned host is matched, with one database query per host, to an agent
                // whose device HostAddress equals the integer form of the host's first IPv4
                // address. NotificationState is the negation of the agent's flag. Hosts without an
                // agent report false for every agent field and keep the scanned Id.
                var agentNetworkDevices = networkEnumerator
                .Select(x => new { x, defaultAddress = x.HostAddresses.FirstOrDefault(h => h.AddressFamily == AddressFamily.InterNetwork) })
                .Select(a => new
                {
                    Id = a.x.Id,
                    Name = a.x.Name,
                    ApiAddressList = a.x.HostAddresses.Select(h => h.ToString()).ToArray(),
                    HostAddress = a.defaultAddress?.ToString(),
                    Ipv4AddressList = a.x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetwork).Select(h => h.ToString()).ToArray(),
                    Ipv6AddressList = a.x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetworkV6).Select(h => h.ToString()).ToArray(),
                    LastSeenTime = a.x.LastSeenTime
                })
                .Select(x => new { x, agent = _context.Agents.FirstOrDefault(y => y.Device.HostAddress == IPHelper.GetIntFromIpAddress(x.HostAddress)) })
                .Select(a => new
                {
                    Id = a.agent?.DeviceId ?? a.x.Id,
                    Name = a.x.Name,
                    HostAddress = a.x.HostAddress,
                    IsAgentInstalled = a.agent != null,
                    NotificationState = a.agent != null ? !a.agent.NotificationState : false,
                    IsExternalDriveManagementAllowed = a.agent != null ? a.agent.IsExternalDriveManagementAllowed : false,
                    LastSeenTime = a.x.LastSeenTime,
                    IsProtected = a.agent != null
                })
                .ToArray();

                // The array is already materialized, so DataTableQuery pages it in memory.
                var dataTableQueryResult = await Task.FromResult(DataTableQuery.Execute(this, agentNetworkDevices.AsQueryable(), x => x));

                return Ok(dataTableQueryResult);
            }

            var userColumnInfo = await _context.UserColumnInfos.FirstOrDefaultAsync(x => x.UserId == user.Id);

            // Narrowing by any groupId other than the network group happens inside
            // DevicesHelper.CheckGroupDevice.
            query = await DevicesHelper.CheckGroupDevice(_context, query, groupId);

            var partnerPermittedGroupIds = new List<Guid>();

            try
            {
                // Any failure while reading partner groups becomes a 400 that carries the
                // exception text.
                partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, this.Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }

            if (partnerPermittedGroupIds != null && partnerPermittedGroupIds.Any())
            {
                // Applied only when the list has entries; an empty or null list adds no partner
                // restriction.
                query = query.Where(x => partnerPermittedGroupIds.Contains((Guid)x.GroupId));
            }

            Guid? threatId = ObjectParser.ParseGuid(Request.Query["threatId"].ToString());

            if (threatId.HasValue)
            {
                // An id that names no threat yields 404.
                var threat = await _context.Threats.FirstOrDefaultAsync(x => x.Id == threatId);

                if (threat == null)
                {
                    return NotFound();
                }

                var threatType = threat.ThreatType;

                switch (threatType)
                {
                    case ThreatType.Url:
                        // Keeps devices where any of their agents has a URL scan log entry for
                        // this threat.
                        query = query.Where(x => _context.UrlScanLogEntries.Any(t => t.Agent.DeviceId == x.Id && t.ThreatId == threatId.Value)).AsNoTracking();
                        break;
                    case ThreatType.File:
                        query = query.Where(x => _context.FileScanLogEntries.Any(t => t.Agent.DeviceId == x.Id && t.ThreatId == threatId.Value)).AsNoTracking();
                        break;
                    case ThreatType.Undefined:
                        // Undefined threats leave the query unchanged, so every device that passed
                        // the earlier filters is listed.
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Threat results are projected to AffectedDeviceDto and return here, so the
                // online, offline and security-app filters below never apply to them; column names
                // are passed through unchanged.
                var threatData = query.AsNoTracking().ProjectTo<AffectedDeviceDto>(_mapper.ConfigurationProvider);
                var threatDataTableQueryResult = await DataTableQuery.ExecuteAsync(this, threatData, x => x, fixColumnNameBeforeExecute: false);
                return Ok(threatDataTableQueryResult);
            }

            // ProjectTo builds the DeviceListDto select for SQL; nothing is read until data is
            // enumerated.
            var data = _mapper.ProjectTo<DeviceListDto>(query.AsNoTracking());

            if (deviceFilterType == DeviceFilterType.OnlyOnline)
            {
                var connectedList = new List<DeviceListDto>();

                // Enumerating data runs the whole query and loads every matching row before
                // paging, because ConnectivityStatus is checked on each DTO in memory.
                foreach (var x in data)
                {
                    if (x.ConnectivityStatus == AgentConnectivityStatus.Online)
                    {
                        connectedList.Add(x);
                    }
                }

                // From here on, data is an in-memory queryable, so the later Where and the paging
                // run over this list.
                data = connectedList.AsQueryable();
            }
            else if (deviceFilterType == DeviceFilterType.OnlyOffline)
            {
                var notConnectedList = new List<DeviceListDto>();

                foreach (var x in data)
                {
                    if (x.ConnectivityStatus == AgentConnectivityStatus.Offline)
                    {
                        notConnectedList.Add(x);
                    }
                }

                data = notConnectedList.AsQueryable();
            }

            if (isOnlySecurityAppInstalledDevices.Value)
            {
                // Keeps only rows whose DTO reports a security app as installed.
                data = data.Where(x => x.IsSecurityAppInstalled);
            }

            try
            {
                // Paging runs before flagging, so distribution-point flags are set only on rows of
                // the current page.
                var dataTableQueryResult = DataTableQuery.Execute(this, data, x => x);

                foreach (var host in valvarelServerUrlList.Any() ? valvarelServerUrlList : new List<string>())
                {
                    try
                    {
                        // Matching is by exact string: a server host "srv1" flags only rows whose
                        // HostAddress is "srv1".
                        var row = dataTableQueryResult.PagedRows.Where(x => x.HostAddress == host);
                        foreach (var item in row)
                        {
                            if (item != null)
                            {
                                item.IsDistPoint = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one host is caught here, so the remaining hosts are still
                        // checked.
                        ex.GetExceptionMessage(weltaRel.ExceptionHandler.Models.Language.English);
                    }
                }

                return Ok(dataTableQueryResult);
            }
            catch (Exception) { }

            // Reached only when paging or flagging throws; the exception is dropped and the
            // response is a 400 with no body.
            return BadRequest();
        }
    }
}
