/*
 * Returns firewall log entries for the current user in the data-table format that DataTableQuery
 * produces. The user must pass a permission check and the admin check, and then the query is
 * narrowed by group. Groups taken from the request via GetPartnerPermittedGroupsIds come first. If
 * there are none, users who are neither admin nor permitted are limited to their own
 * PermittedGroups, and everyone else gets the full log. The query runs untracked and is projected
 * to FirewallLogDto before paging.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Controller for managing firewall logs.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
public class FirewallLogsController : Controller
{
    private readonly IMapper _mapper;
    private readonly ValvarelDbContext _context;

    /// <summary>
    /// Initializes a new instance of the <see cref="FirewallLogsController"/> class.
    /// </summary>
    /// <param name="context">The database context.</param>
    /// <param name="mapper">The AutoMapper instance.</param>
    public FirewallLogsController(ValvarelDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }

    /// <summary>
    /// Gets firewall logs based on user permissions.
    /// </summary>
    /// <returns>The firewall logs.</returns>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Firewall, null);

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            return BadRequest(checkUserAdminResponse.Message);

        var query = _context.FirewallLogs.AsNoTracking();
        // This starts as an empty list, but the helper's result can replace it with null; the
        // check below treats null and empty the same way.
        List<Guid>? permittedGroupIds = new List<Guid>();

        try
        {
            var groupIds = await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            permittedGroupIds = groupIds?.ToList();
        }
        catch (Exception ex)
        {
            // The helper's exception message is sent to the client as the 400 body.
            return BadRequest(ex.Message);
        }

        if (permittedGroupIds == null || !permittedGroupIds.Any())
        {
            // Admins and permitted users skip this filter and see every log entry.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                var groupIds = user.PermittedGroups.Select(x => x.GroupId);
                var whereExpression = ExpressionHelper.FirewallLogEntryCreateWhereExpressionForGroupId(_context, groupIds,
                    user?.Culture);
                // A null expression leaves the query unfiltered.
                if (whereExpression != null)
                    query = query.Where(whereExpression);
            }
        }
        else
        {
            var whereExpression = ExpressionHelper.FirewallLogEntryCreateWhereExpressionForGroupId(_context, permittedGroupIds, user?.Culture);
            if (whereExpression != null)
                query = query.Where(whereExpression);
        }

        try
        {
            // ProjectTo turns the mapping into the database query itself; failures while paging or
            // running it come back as a 400 with the exception message.
            var result = await DataTableQuery.ExecuteAsync(this, query.ProjectTo<FirewallLogDto>(_mapper.ConfigurationProvider), x => x);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
