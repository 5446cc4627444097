/*
 * Serves authorized, rate-limited read endpoints over devices found by a NetworkEnumerator. The
 * list action turns each device's addresses into strings, split into IPv4 (InterNetwork) and IPv6
 * (InterNetworkV6) arrays. It then passes that in-memory query to DataTableQuery.Execute with a
 * projection that also computes IsProtected from stored agents. The detail action looks up one
 * device by Guid.
 */
using System.Linq.Expressions;
using System.Net.Sockets;
using Valvarel.RemoteAdministrator.Core.Managed;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers;

[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class NetworkController : Controller
{
    /// <summary>
    /// Used here only for the Agents lookup behind IsProtected.
    /// </summary>
    private readonly ValvarelDbContext _context;

    public NetworkController(ValvarelDbContext context)
    {
        _context = context;
    }
    
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // The enumeration is materialized with ToArray before AsQueryable, so paging and filtering
        // run in memory over one snapshot of discovered devices.
        var items = new NetworkEnumerator().Select(x =>
            new
            {
                Id = x.Id,
                x.Name,
                HostAddresses = x.HostAddresses.Select(h => h.ToString()).ToArray(),
                HostAddressesIPv4 = x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetwork)
                    .Select(h => h.ToString()).ToArray(),
                HostAddressesIPv6 = x.HostAddresses.Where(h => h.AddressFamily == AddressFamily.InterNetworkV6)
                    .Select(h => h.ToString()).ToArray(),
                x.LastSeenTime
            }).ToArray().AsQueryable();

        // IsProtected is true when any agent's HostAddress equals the integer that
        // IPHelper.GetIntFromIpAddress returns for any of the device's addresses, IPv6 ones
        // included.
        var result = DataTableQuery.Execute(
            this,
            items, x => new
            {
                Id = x.Id,
                x.Name,
                x.HostAddressesIPv4,
                x.HostAddressesIPv6,
                IsProtected = _context.Agents.Any(a => x.HostAddresses.Select(h => Valvarel.RemoteAdministrator.Helpers.IPHelper.GetIntFromIpAddress(h)).Contains(a.HostAddress)),
                x.LastSeenTime
            }
        );

        return Ok(await Task.FromResult(result));
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var enumerator = new NetworkEnumerator();
        // Each request builds a fresh enumerator, so the id must match a device present in this
        // enumeration; otherwise the response is 404.
        var device = enumerator.FirstOrDefault(x => x.Id == id);
        if (device == null)
            return NotFound();

        // Each address is emitted as its AddressFamily under "ip" and its text under "ipv4", for
        // both families.
        var result = new
        {
            Id = device.Id,
            device.Name,
            device.LastSeenTime,
            HostAddresses = device.HostAddresses.Select(h => new { ip = h.AddressFamily, ipv4 = h.ToString() })
        };

        return Ok(await Task.FromResult(result));
    }
}
