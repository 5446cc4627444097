using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Diagnostics;
using Language = weltaRel.ExceptionHandler.Models.Language;
using ExceptionHandler = weltaRel.ExceptionHandler.ExceptionHandler;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class RemoteLicensedUserHelper
    {
        /// <summary>
        /// Does nothing without a DTO or license key. HTTP and status failures are caught and
        /// passed to the exception handler, so callers cannot tell whether the license was
        /// released.
        /// </summary>
        public static async Task RemoveLicense(RemoteLicensedUserDto remoteLicensedUserDto)
        {
            if(remoteLicensedUserDto == null || remoteLicensedUserDto.LicenseKey == null)
                return ;
            
            string apiUrl = "https://portal.example/api/Licenses/V1/deleteRemoteLicensedUser";

            using (var client = new HttpClient())
            {
                            
                try
                {
                    Uri uri = new Uri(apiUrl);
                    HttpRequestMessage postMessage = new HttpRequestMessage
                    {
                        RequestUri = uri,
                        Method = HttpMethod.Post,
                        Content = new ByteArrayContent(UTF8Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(remoteLicensedUserDto))),
                    };
                    postMessage.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    var response = await client.SendAsync(postMessage);
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.GetExceptionMessage(ex, Language.English);
                }
            }

        }

        /// <summary>
        /// Resolves the device's license: its group's license, else the nearest group on the
        /// navigation path that has one; a device with no group uses the first enabled license not
        /// assigned to any group. Returns null when no license or no agent is found.
        /// </summary>
        public static async Task<RemoteLicensedUserDto> GetRemoteLicensedUser(ValvarelDbContext dbContext, Device device)
        {
            if(device is null)
                return null;

            License license;
            if(device.Group is not null)
            {
                var licenseId = device.Group.LicenseId;
                if(licenseId is null)
                {
                    // All groups are loaded ordered by Ordinal so the navigation path can be built
                    // in memory.
                    var groups = await dbContext.Groups
                        .OrderBy(x => x.Ordinal)
                        .ToArrayAsync();

                    var nav = DevicesHelper.GetNavigationPath(groups, device.Group);

                    // Takes the first entry on the path that has a license, so the order
                    // GetNavigationPath returns decides which ancestor's license applies.
                    licenseId = nav.FirstOrDefault(x => x.LicenseId != null)?.LicenseId;
                }

                if(licenseId is null)
                    return null;

                license = await dbContext.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId.Value);
            }
            else
            {
                license = await dbContext.Licenses
                .Include(x => x.Groups)
                .FirstOrDefaultAsync(x => x.Groups.Any() == false && !x.IsDisabled);
            }
            
            if (license is null)
                return null;


            var agent = await dbContext.Agents.FirstOrDefaultAsync(x => x.DeviceId == device.Id);

            if (agent is null)
                return null;

            var userInfoDto = new RemoteLicensedUserDto()
            {
                DeviceUniqueId = DeviceInfo.GetDeviceUniqueId(device),
                LicenseKey = license.LicenseKey,
                ValvarelOperatingSystem = PlatformInfo.GetOperatingSystem(device.PlatformType, device.PlatformVersion),
                AppType = agent.Type
            };

            return userInfoDto;
        }
    }
}
