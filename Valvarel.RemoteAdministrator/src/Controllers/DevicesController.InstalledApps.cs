/*
 * Returns, in data-table form, the devices that have an installed application matching the given
 * name, publisher and version. The action resolves the caller, validates input, checks page
 * permission and admin status, then narrows the device query by permitted groups. Those groups
 * come from the request through UserHelper or, for users who are neither admin nor permitted, from
 * the user's own group memberships. A groupId query parameter either switches to a live network
 * enumeration joined with known agents, or is applied to the database query before projection to
 * DeviceInstalledAppDto and paging.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class DevicesController : Controller
    {
        public async Task<IActionResult> GetInstalledAppsDevices(InstalledApplicationInfo applicationInfo)
        {
            var user = await this.FindAuthenticatedUserAsync(this._context);
            // The audit entry carries only the caller's address as an integer and is used here
            // only when the model is invalid.
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            // Invalid input returns before any permission check, with the response built by the
            // input-control helper.
            if (!ModelState.IsValid)
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

            //check rights
            UserHelper.CheckUserPermission(this._context, user, PageId.DevicesList);

            var permissionsInfo = await UserHelper.CheckUserAdmin(this._context, user.Id);
            // A non-empty message from the admin check means the caller is rejected, and that text
            // becomes the 400 body.
            if (!string.IsNullOrEmpty(permissionsInfo.Message))
            {
                return BadRequest(permissionsInfo.Message);
            }

            // The query stays deferred, so the filters below are added to it before it runs.
            var dbQuery = this._context.Devices.Include(x => x.InstalledApplications).AsQueryable();

            // filter allowed groups
            List<Guid> permittedGroupsIds = new List<Guid>();
            // Any failure in the request-based group lookup is turned into a 400 carrying the
            // exception message.
            try
            {
                permittedGroupsIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(this._context, this.Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // With no request-based groups, admins and permitted users see every device and
            // everyone else is limited to their own groups; with request-based groups, the filter
            // applies to every caller.
            if (permittedGroupsIds == null || !permittedGroupsIds.Any())
            {
                if (!permissionsInfo.IsAdmin && !permissionsInfo.IsPermitted)
                {
                    var permittedGroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
                    var filterExpression =
                        ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, permittedGroupIds,
                            user?.Culture);

                    // A null expression leaves the query unfiltered.
                    if (filterExpression != null)
                    {
                        dbQuery = dbQuery.Where(filterExpression);
                    }
                }
            }
            else
            {
                var filterExpression =
                    ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, permittedGroupsIds,
                        user?.Culture);

                if (filterExpression != null)
                {
                    dbQuery = dbQuery.Where(filterExpression);
                }
            }

            var groupId = this.Request.Query["groupId"].ToString().ParseGuid();
            // Guid.Empty is treated the same as no group, and the awaited permission check's
            // return value is not used.
            if (groupId != null && groupId != Guid.Empty)
            {
                await UserHelper.CheckUserPermittedGroupAsync(this._context, user, null,
                    new List<Guid> { groupId.Value });
            }

            // All three fields must match exactly on the same installed application row.
            dbQuery = dbQuery.Where(i => i.InstalledApplications.Any(x =>
                x.Name == applicationInfo.Name && x.Publisher == applicationInfo.Publisher &&
                x.Version == applicationInfo.Version));

            // A missing groupId is null and never equals the network identifier.
            if (groupId == GroupIdentifiers.Network)
            {
                var networkEnumerator = new NetworkEnumerator();
                // The first IPv4 address becomes HostAddress. The first ToArray runs the
                // enumeration before the agent lookup, so each device then issues its own Agents
                // query. When an agent row exists, IsOnline and IsAgent are both true and
                // NotificationState is the inverse of the agent's flag.
                var networkDevices = networkEnumerator.Select(x => new
                        { x, defaultAddress = x.HostAddresses.FirstOrDefault(h => h.AddressFamily == AddressFamily.InterNetwork) })
                    .Select(a => new
                    {
                        a.x.Id,
                        a.x.Name,
                        Ips = a.x.HostAddresses.Select(h => h.ToString()).ToArray(),
                        HostAddress = a.defaultAddress?.ToString(),
                        Ip4 = a.x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetwork)
                            .Select(h => h.ToString()).ToArray(),
                        Ip6 = a.x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetworkV6)
                            .Select(h => h.ToString()).ToArray(),
                        a.x.LastSeenTime
                    })
                    .ToArray()
                    .Select(x => new
                    {
                        x,
                        agent = this._context.Agents.FirstOrDefault(ag => ag.DeviceId == x.Id)
                    })
                    .Select(a => new
                    {
                        DeviceId = a.agent?.DeviceId ?? a.x.Id,
                        a.x.Name,
                        Host = a.x.HostAddress,
                        IsOnline = a.agent != null,
                        NotificationState = a.agent != null && !a.agent.NotificationState,
                        IsExternalDriveManagementAllowed =
                            a.agent != null && a.agent.IsExternalDriveManagementAllowed,
                        a.x.LastSeenTime,
                        IsAgent = a.agent != null
                    }).ToArray();
                // The in-memory array is wrapped as a queryable so DataTableQuery can page and
                // sort it; Task.FromResult only wraps a value that is already computed.
                return this.Ok(await Task.FromResult(DataTableQuery.Execute(this, networkDevices.AsQueryable(), x => x)));
            }

            // The possibly null groupId is passed on, and the helper returns the query to use.
            dbQuery = await DevicesHelper.CheckGroupDevice(this._context, dbQuery, groupId);

            // ProjectTo builds the mapping into the database select, so only the DTO's columns are
            // read.
            var anonymousQuery = dbQuery.ProjectTo<DeviceInstalledAppDto>(this._mapper.ConfigurationProvider);
            var result = await DataTableQuery.ExecuteAsync(this, anonymousQuery, x => x);
            return this.Ok(result);
        }
    }
}
