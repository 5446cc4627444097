/*
 * Adds a middleware that lets only requests under a few path prefixes reach the rest of the
 * pipeline and redirects every other request to the address ValvarelWebHost.GetHostAndPort
 * returns.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Valvarel.RemoteAdministrator.AgentService.Routes
{
    public static class ResourceMiddlewareExtensions
    {
        public static IApplicationBuilder UseResourceRouter(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ResourceRouter>();
        }
    }

    public class ResourceRouter
    {
        private readonly RequestDelegate _next;

        public ResourceRouter(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Any exception here or further down the pipeline reaches the outer exception handling.
            var path = context.Request.Path.Value;
            // The prefix test is case-sensitive: /api/x passes, /API/x is redirected.
            if(path.StartsWith("/api/") || path.StartsWith("/mobileClient") || path.StartsWith("/Installer") || path.StartsWith("/chomarapi"))
            {
                await _next(context);
            }
            else
            {
                // Redirect sets a 302 response and _next is skipped, so later middleware never
                // sees this request.
                context.Response.Redirect(ValvarelWebHost.GetHostAndPort());
            }
        }
    }
}
