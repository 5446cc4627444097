/*
 * Builds license data for one managed device and can send a delete request for a remote licensed
 * user to a licensing web endpoint. GetRemoteLicensedUser resolves the device's license by trying
 * its own group, then the group navigation path, then any enabled license bound to no group, and
 * combines it with the device's agent record into a RemoteLicensedUserDto. RemoveLicense posts
 * such a DTO as JSON, and errors from the request are passed to the exception handler rather than
 * thrown to the caller.
 */
using Valvarel.RemoteAdministrator.AgentService.Diagnostics;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Diagnostics;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public class RemoteLicensedUserHelper
    {
        private static string _connectionString;

        public static void Init(string connectionString)
        {
            _connectionString = connectionString;
        }

        public static async Task RemoveLicense(RemoteLicensedUserDto remoteLicensedUserDto)
        {
            // Without a license key there is nothing to delete, so no request is sent.
            if (remoteLicensedUserDto is null || remoteLicensedUserDto.LicenseKey is null)
            {
                return;
            }

            const string url = "https://licensing.example/api/Licenses/V1/deleteRemoteLicensedUser";

            using (var client = HttpClientFactory.Create())
            {
                try
                {
                    var uri = new Uri(url);
                    // The body is the whole DTO serialized as UTF-8 JSON bytes; a ByteArrayContent
                    // carries no media type, so the content type is set explicitly afterwards.
                    var requestMessage = new HttpRequestMessage
                    {
                        RequestUri = uri,
                        Method = HttpMethod.Post,
                        Content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(remoteLicensedUserDto))),
                    };

                    requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    var response = await client.SendAsync(requestMessage);

                    // A non-success status throws here and ends up in the catch below, like
                    // network failures.
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                }
            }
        }

        /// <summary>
        /// Returns null when the device is null, no license can be resolved, or no agent row exists
        /// for the device.
        /// </summary>
        public static async Task<RemoteLicensedUserDto> GetRemoteLicensedUser(ValvarelDbContext dbContext, Device device)
        {
            if (device is null)
            {
                return null;
            }

            Group group = null;

            if (device.GroupId != null)
            {
                group = await dbContext.Groups.Include(x => x.Children).Where(x => x.Id == device.GroupId)
                    .FirstOrDefaultAsync();
            }

            License license = null;

            if (group is not null)
            {

                var licenseId = group.LicenseId;

                // Only when the group has no license of its own, checked again against the
                // database, are all groups loaded in Ordinal order and the first navigation-path
                // entry that carries a license used.
                if (licenseId is null
                    && await dbContext.Groups.Where(x => x.Id == group.Id && x.LicenseId != null).AnyAsync() == false)
                {
                    var groups = await dbContext.Groups.OrderBy(x => x.Ordinal).ToArrayAsync();

                    var navigationPath = DevicesHelper.GetNavigationPath(groups, group);

                    if (navigationPath != null && navigationPath.Any())
                    {
                        var cached = navigationPath.FirstOrDefault(x => x.LicenseId != null);

                        licenseId = cached?.LicenseId;
                    }
                }

                // A license id found on the group or its path is looked up directly; its disabled
                // flag is not checked here.
                if (licenseId is not null)
                {
                    license = await dbContext.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId.Value);
                }
                else
                {
                    // Fallback when neither the group nor its path has a license: the first
                    // enabled license attached to no group.
                    license = await dbContext.Licenses.Include(x => x.Groups).Where(x => !x.Groups.Any() && !x.IsDisabled).FirstOrDefaultAsync();
                }
            }
            else
            {
                // A device with no group, or whose group id matches no row, uses the same fallback
                // as an unlicensed group.
                license = await dbContext.Licenses.Include(x => x.Groups).Where(x => !x.Groups.Any() && !x.IsDisabled).FirstOrDefaultAsync();
            }

            if (license is null)
            {
                return null;
            }

            // The agent row provides AppType; without it no DTO is produced even though a license
            // was found.
            var model = await dbContext.Agents.Where(x => x.DeviceId == device.Id).FirstOrDefaultAsync();

            if (model is null)
            {
                return null;
            }

            var result = new RemoteLicensedUserDto
            {
                DeviceUniqueId = DeviceInfo.GetDeviceUniqueId(device),
                LicenseKey = license.LicenseKey,
                ValvarelOperatingSystem = PlatformInfo.GetOperatingSystem(device.PlatformType, device.PlatformVersion),
                AppType = model.Type,
                ActivateTime = license.ActivateTime,
                ExpireTime = license.ExpireTime,
                CloudScanType = license.CloudScanType,
                CloudScanHashMB = license.CloudScanHashMB,
                CloudScanFileMB = license.CloudScanFileMB
            };

            return result;
        }
    }
}
