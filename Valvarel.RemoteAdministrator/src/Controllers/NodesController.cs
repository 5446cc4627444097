/*
 * Serves GET api/Nodes: it looks up the calling user, passes the user to UserHelper.CheckUser,
 * then hands the ClusterNodes set to DataTableQuery.ExecuteAsync and returns its result with
 * status 200.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers;

[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class NodesController : Controller
{
    private readonly ValvarelDbContext _context;

    public NodesController(ValvarelDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // No query runs here, because the set is passed to DataTableQuery without being evaluated.
        var items = _context.ClusterNodes;
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUser(_context, user);
        // The projection keeps only Id, Name, HostAddress and LastSeenTime, so no other node
        // columns reach the response.
        var result = await DataTableQuery.ExecuteAsync(this,items, x => new
        {
            x.Id,
            x.Name,
            x.HostAddress,
            x.LastSeenTime
        }, false);

        return Ok(result);
    }
}
