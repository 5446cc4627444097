using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace Valvarel.RemoteAdministrator.Extensions;

/// <summary>
/// The two addresses the IP block list compares a new entry with: the client's own address as a
/// proxy in front of the server forwards it (empty when the request came straight in), and the
/// address of the peer the server's connection comes from.
/// </summary>
public static class ControllerIpExtensions
{
    public static string GetClientIp(this Controller controller)
    {
        string forwarded = controller.Request.Headers["X-Forwarded-For"];
        return string.IsNullOrEmpty(forwarded) ? string.Empty : forwarded.Split(',').First().Trim();
    }

    public static string GetServerRemoteIPAddress(this Controller controller)
    {
        return controller.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
    }
}
