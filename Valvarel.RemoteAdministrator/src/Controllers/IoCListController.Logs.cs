/*
 * Returns IoC log entries as IoCLogDto rows, optionally limited to one installation, after
 * checking the caller's page permission and admin status. The action finds the signed-in user,
 * stops with 400 if the admin check reports a message, and then narrows an untracked IoCLogs query
 * by group. Partner-permitted groups read from the request take precedence. Without them, only
 * users who are neither admin nor permitted are limited to their own groups. The projected query
 * goes to DataTableQuery.ExecuteAsync, and any exception there becomes a 400 carrying its message.
 */
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class IoCListController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> Get([FromQuery(Name = "installationId")] Guid? installationId)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.IoCList);

            UserHelperResponse checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty message from the admin check ends the request before any query is built.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            var query = _context.IoCLogs.AsNoTracking();

            List<Guid> permittedGroupsIds = new List<Guid>();

            try
            {
                // Any exception thrown here, including from the cast to List<Guid>, becomes a 400
                // response with its message.
                permittedGroupsIds = (List<Guid>) await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // With no partner groups, admins and permitted users see every log, while other users
            // see only their own PermittedGroups.
            if (permittedGroupsIds == null || !permittedGroupsIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    var whereIoCLogForGroupIds = ExpressionHelper.IoCLogEntryCreateWhereExpressionForGroupId(_context,
                        user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                    // A null expression leaves the query unfiltered by group.
                    if (whereIoCLogForGroupIds != null)
                    {
                        query = query.Where(whereIoCLogForGroupIds);
                    }
                }
            }
            else
            {
                var whereIoCLogForGroupIds =
                    ExpressionHelper.IoCLogEntryCreateWhereExpressionForGroupId(_context, permittedGroupsIds, user?.Culture);

                if (whereIoCLogForGroupIds != null)
                {
                    query = query.Where(whereIoCLogForGroupIds);
                }
            }

            // For example, installationId=X adds AgentId == X on top of any group filter, and
            // without it entries from all agents pass.
            if (installationId != null)
            {
                query = query.Where(x => x.AgentId == installationId.Value);
            }

            try
            {
                // The mapper projection is applied to the query itself, and the identity selector
                // passes each DTO through unchanged.
                var result = await DataTableQuery.ExecuteAsync(this, query.ProjectTo<IoCLogDto>(_mapper.ConfigurationProvider), x => x);

                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }
    }
}
