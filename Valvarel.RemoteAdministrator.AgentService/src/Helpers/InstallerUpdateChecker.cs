/*
 * Asks the update server whether a newer installer exists by posting the installer details as JSON
 * and reading back a flag. The call blocks until the response arrives. Every failure, from a bad
 * URL to an HTTP error or an unreadable body, yields false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public class InstallerUpdateChecker
    {

        /// <summary>
        /// Returns true only when the server answers with a success status and sets IsUpdateExist.
        /// The culture argument only chooses the language passed to the exception handler.
        /// </summary>
        public static bool IsUpdateExist(InstallerDto installerDto, string culture = null)
        {

            string url = ValvarelWebHost.GetUpdateUrl() + "/api/Updates/V1/checkInstallerUpdate";

            using (var httpClient = HttpClientFactory.Create())
            {
                var isUpdateExistViewModel = new CheckInstallerUpdateDto();
                try
                {
                    var serviceUrl = new Uri(url);
                    var request = new HttpRequestMessage()
                    {
                        RequestUri = serviceUrl,
                        Method = HttpMethod.Post,
                        Content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(installerDto)))
                    };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    // Reading Result blocks the calling thread on the asynchronous send and on the
                    // body read below, so the method runs synchronously.
                    var responseTask = httpClient.SendAsync(request);
                    var response = responseTask.Result;
                    // A non-success status throws here and lands in the catch, which returns
                    // false.
                    response.EnsureSuccessStatusCode();
                    var resultString = response.Content.ReadAsStringAsync().Result;
                    isUpdateExistViewModel = JsonConvert.DeserializeObject<CheckInstallerUpdateDto>(resultString);

                    if (isUpdateExistViewModel.IsUpdateExist)
                    {
                        return true;
                    }
                    return false;

                }
                catch (Exception exception)
                {
                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, culture.GetLanguageEnum());
                    return false;
                }

            }


        }

    }
}
