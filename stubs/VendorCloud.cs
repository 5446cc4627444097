// Stand-in for the vendor's cloud services that the console server calls through the settings
// Valvarel:UpdateUrl and Valvarel:PatchManagementUrl (the shipped settings point both at 127.0.0.1,
// where this answers). A small HTTP server on 127.0.0.1 with the routes the code calls:
//   GET  /api/Licenses/v1/{key}/checkLicenseForRemote  the licence check: always refused
//                                                      (LicenseResult false, nothing licensed)
//   POST /api/Updates/V1/checkInstallerUpdate          installer update check: no update
//   GET  /api/Settings/v1/GetCurrentTimeInTicks        this machine's UTC time in DateTime ticks
//   POST /api/cveInfos                                 patch management: no patch needed
//   POST /api/AnalysisFiles/V1/AnalizeFromClient       a CSN submission (file or URL to analyse):
//                                                      taken, answered with a new AnalysisUniqueId
//   POST /api/AnalysisFiles/V1/AnalizeFromClient/{id}  the submitted file itself: taken ("true")
// Any other route answers 404, so the calling code runs its own error path.
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Stubs
{
    public sealed class VendorCloud : IDisposable
    {
        private static readonly Regex LicenseRoute = new("^/api/Licenses/v1/([^/]+)/checkLicenseForRemote/?$", RegexOptions.IgnoreCase);

        private static readonly Regex AnalysisRoute = new("^/api/AnalysisFiles/V1/AnalizeFromClient/?([^/]+)?/?$", RegexOptions.IgnoreCase);

        private readonly HttpListener _listener = new();

        private VendorCloud(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// Starts answering on http://127.0.0.1:{port}/ until disposed.
        /// </summary>
        public static VendorCloud Start(int port)
        {
            var cloud = new VendorCloud(port);
            cloud._listener.Start();
            _ = Task.Run(cloud.ListenAsync);
            return cloud;
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            // A doubled slash (PatchManagementUrl ends with one, the code adds none) is the same route.
            var path = Regex.Replace(context.Request.Url.AbsolutePath, "/{2,}", "/");
            var method = context.Request.HttpMethod;

            var license = LicenseRoute.Match(path);
            if (method == "GET" && license.Success)
            {
                // The licence server refuses every key: no licence is ever reported valid.
                Write(context, JsonSerializer.Serialize(new RemoteAdminLicenseResponse
                {
                    LicenseResult = false,
                    LicenseKey = Uri.UnescapeDataString(license.Groups[1].Value)
                }));
            }
            else if (method == "POST" && path.Equals("/api/Updates/V1/checkInstallerUpdate", StringComparison.OrdinalIgnoreCase))
            {
                Write(context, JsonSerializer.Serialize(new { IsUpdateExist = false, Version = (string)null }));
            }
            else if (method == "GET" && path.Equals("/api/Settings/v1/GetCurrentTimeInTicks", StringComparison.OrdinalIgnoreCase))
            {
                Write(context, DateTime.UtcNow.Ticks.ToString(), "text/plain");
            }
            else if (method == "POST" && path.Equals("/api/cveInfos", StringComparison.OrdinalIgnoreCase))
            {
                // No CVE data is held here, so no application needs a patch.
                Write(context, "false");
            }
            else if (method == "POST" && AnalysisRoute.Match(path) is { Success: true } analysis)
            {
                // Submissions are read and dropped; no analysis is done here.
                context.Request.InputStream.CopyTo(System.IO.Stream.Null);
                Write(context, analysis.Groups[1].Success
                    ? "true"
                    : JsonSerializer.Serialize(new { AnalysisUniqueId = Guid.NewGuid().ToString() }));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static void Write(HttpListenerContext context, string body, string contentType = "application/json")
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
