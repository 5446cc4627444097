/*
 * Serves the single-page front end from the Interface folder under the web root as ASP.NET Core
 * middleware. InvokeAsync passes API, mobile client, installer and chomarapi paths to the next
 * middleware. For every other request it checks the caller's IP with IsUserPermitted, maps the
 * path to a file through GetLocalizedRequestPath, and streams that file with ProcessRequest if the
 * request came in on the configured front-end port. Paths that are not known front-end assets fall
 * back to index.html. When no file resolves, the request ends here with an empty response and the
 * next middleware is never called.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Controllers;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Routes
{
    public static class LocalizedResourceMiddlewareExtensions
    {
        /// <summary>
        /// The router ends every request that is not on the pass-through list, so middleware that
        /// front-end requests still need must be registered before it.
        /// </summary>
        public static IApplicationBuilder UseLocalizedResourceRouter(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<LocalizedResourceRouter>();
        }
    }
    public class LocalizedResourceRouter
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// These are prefixes matched against the path after its leading slash is removed. "main."
        /// matches hashed bundle names such as "main.abc123.js", and "assets" matches anything
        /// under that folder. Any other path is answered with index.html.
        /// </summary>
        private readonly List<string> _frontEndFiles = new List<string> {
            "favicon.ico",
            "assets",
            "index.html",
            "inline.",
            "main.",
            "polyfills.",
            "styles.",
            "vendor.",
            "runtime.",
            "login-cover.jpg"
        };

        public LocalizedResourceRouter(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var requestPath = context.Request.Path.Value;

            // If the request is for an API or mobileClient or Installer, skip the custom routing and go to controller
            if (requestPath.StartsWith("/api/") || requestPath.StartsWith("/mobileClient") || requestPath.StartsWith("/Installer") || requestPath.StartsWith("/chomarapi"))
            {
                await _next(context);
                return;
            }

            // The IP check runs before any file lookup, so a refused caller gets 401 even for
            // paths that do not exist.
            if (!await IsUserPermitted(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // Rejected paths come back as an empty string, and File.Exists returns false for it,
            // so nothing is served.
            var localizedServerPath = GetLocalizedRequestPath(requestPath);
            if (File.Exists(localizedServerPath))
            {
                // A port of 0 means no port is enforced. Otherwise the Host header's port must
                // match. A Host with no port gives a null Port, which never equals a nonzero
                // value, so that request gets 401.
                var sitePort = ValvarelWebHost.GetFrontendUrlPort();
                if (sitePort == 0 || sitePort == context.Request.Host.Port)
                {
                    await ProcessRequest(localizedServerPath, context.Response);
                }

                else
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                }
            }
        }
        private bool IsFrontendFile(string requestPath)
        {
            var isExist = false;
            foreach (var verifier in _frontEndFiles)
            {
                if (requestPath.StartsWith(verifier))
                {
                    isExist = true;
                    break;
                }
            }
            return isExist;
        }
        /// <summary>
        /// Access is decided in this order. Local addresses are always allowed. Anyone is allowed
        /// while the IpBasedAuthEnabled setting is missing, is not a boolean, or is false.
        /// Otherwise a blocked address is refused before the permitted lists are consulted, so a
        /// block wins over a permit.
        /// </summary>
        private async Task<bool> IsUserPermitted(HttpContext context)
        {
            var ipAddress = context.Connection.RemoteIpAddress.MapToIPv4().ToString();
            if (IPHelper.IsLocalIp(ipAddress))
            {
                return await Task.FromResult(true);
            }
            // The middleware is constructed once for the whole app, so it cannot hold a scoped
            // context. A fresh context is opened from the host's connection string and disposed on
            // every checked request.
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            using (var dbContext = new ValvarelDbContext(optionsBuilder.Options, null))
            {
                var ipBasedAuthSetting = await dbContext.Settings
                                                         .FirstOrDefaultAsync(x => x.Key == "IpBasedAuthEnabled");

                if (ipBasedAuthSetting is null || !bool.TryParse(ipBasedAuthSetting.Value, out var ipBasedAuthEnabled))
                {
                    return await Task.FromResult(true);
                }
                if (!ipBasedAuthEnabled)
                {
                    return await Task.FromResult(true);
                }

                // Each user's PermittedIpAddresses string is passed on unchanged, and users with
                // an empty value are left out.
                var permittedIpAddresses = await dbContext.Users
                                                          .Where(x => !string.IsNullOrEmpty(x.PermittedIpAddresses))
                                                          .Select(x => x.PermittedIpAddresses)
                                                          .ToListAsync();

                var blockedIpAddresses = await dbContext.BlockedIpAddresses
                                                          .Select(x => x.IpAddress)
                                                          .ToListAsync();

                var isIpAddressBlocked = await Task.FromResult(IPHelper.IsIpAddressBlocked(blockedIpAddresses, ipAddress));
                if (isIpAddressBlocked)
                {
                    return false;
                }
                return await Task.FromResult(IPHelper.IsIpAddressPermitted(permittedIpAddresses, ipAddress));
            }
        }

        /// <summary>
        /// Turns a URL path into an absolute file path under WebRootPath/Interface, or into an
        /// empty string for api/ paths and for anything that resolves outside that folder. For
        /// example, "/" and "/settings/users" both become index.html, while "/main.abc.js" is kept
        /// as is.
        /// </summary>
        private string GetLocalizedRequestPath(string requestPath)
        {
            var paths = new string[] { ValvarelWebHost.WebRootPath(), "Interface" };
            if (!string.IsNullOrEmpty(requestPath) && requestPath[0] == '/')
            {
                requestPath = requestPath.Substring(1);
            }

            if (string.IsNullOrEmpty(requestPath))
            {
                requestPath = "index.html";
            }
            else if (requestPath.StartsWith("api/"))
            {
                return string.Empty;
            }
            else
            {
                if (!IsFrontendFile(requestPath))
                {
                    requestPath = "index.html";
                }
            }

            // GetFullPath collapses ".." segments before the containment check.
            // "/assets/../../x.txt" passes IsFrontendFile because it starts with "assets", but it
            // resolves above the base folder and is rejected.
            var basePath = Path.GetFullPath(Path.Combine(paths));
            var localizedServerPath = Path.GetFullPath(Path.Combine(basePath, requestPath));
            if (!IsWithinFolder(basePath, localizedServerPath))
            {
                return string.Empty;
            }
            return localizedServerPath;
        }

        /// <summary>
        /// Appending the separator stops a sibling folder such as "Interface2" from counting as
        /// inside "Interface". The comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            var prefix = Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.Ordinal);
        }

        private bool CanHandleRequest(string culture, string requestPath)
        {
            var localizedServerPath = GetLocalizedRequestPath(requestPath);
            return File.Exists(localizedServerPath);
        }

        private string GetUserCulture(HttpContext context, string requestPath)
        {
            var culture = context.Request.Query["lan"].ToString();
            if (requestPath == "/login" ||requestPath == "/startup-wizard")
            {
                if (!string.IsNullOrEmpty(culture) && AuthenticationHelper.DecodeToken(context.Request.Cookies["access_token"]))
                {
                    context.Response.Cookies.Append("culture", culture, new CookieOptions { HttpOnly = true });
                }
            }

            if (string.IsNullOrEmpty(culture))
            {
                culture = context.Request.Cookies["culture"];
            }

            if (!string.IsNullOrEmpty(culture))
            {
                return culture;
            }

            return "tr";
        }

        /// <summary>
        /// Headers are set before the first byte is copied, because they cannot change once the
        /// body has started. ContentLength comes from the open stream. FileShare.Read lets other
        /// requests read the same file at the same time.
        /// </summary>
        private static async Task ProcessRequest(string localizedServerPath, HttpResponse response)
        {
            using (var inputStream = File.Open(localizedServerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                response.ContentType = GetMimeType(localizedServerPath);
                response.ContentLength = inputStream.Length;
                await inputStream.CopyToAsync(response.Body);
            }
        }

        /// <summary>
        /// The type is chosen by file extension, so "index.html" gives "text/html". An empty path
        /// or an unknown extension falls back to application/octet-stream.
        /// </summary>
        private static string GetMimeType(string requestPath)
        {
            if (string.IsNullOrEmpty(requestPath))
            {
                return "application/octet-stream";
            }

            var provider = new FileExtensionContentTypeProvider();
            if (provider.TryGetContentType(requestPath, out var contentType))
            {
                return contentType;
            }

            return "application/octet-stream";
        }
    }
}
