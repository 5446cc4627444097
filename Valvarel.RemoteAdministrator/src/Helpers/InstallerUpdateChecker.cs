/*
 * Asks the remote update service whether a newer installer exists for the given installer data.
 * IsUpdateExist posts the DTO as UTF-8 JSON to the check endpoint under the configured update URL,
 * waits synchronously for the reply and returns its IsUpdateExist flag. Any failure is passed to
 * the exception handler and reported as false.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class InstallerUpdateChecker
    {
        public static bool IsUpdateExist(InstallerDto installerDto, string? culture = null)
        {
            var baseUrl = ValvarelWebHost.GetUpdateUrl() + "/api/Updates/V1/checkInstallerUpdate";

            using var client = HttpClientFactory.Create();

            var checkInstallerUpdateDto = new CheckInstallerUpdateDto();

            try
            {
                var requestUri = new Uri(baseUrl);

                var httpRequest = new HttpRequestMessage
                {
                    RequestUri = requestUri,
                    Method = HttpMethod.Post,
                    Content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(installerDto)))
                };

                httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // Waiting on Result keeps the method synchronous, so it can return a plain bool to
                // its callers.
                var response = client.SendAsync(httpRequest).Result;

                // A non-success status throws here and, like a network or parse error, ends in the
                // catch and returns false. Callers therefore cannot tell "no update" from "check
                // failed".
                response.EnsureSuccessStatusCode();

                var apiResponse = response.Content.ReadAsStringAsync().Result;

                checkInstallerUpdateDto = JsonConvert.DeserializeObject<CheckInstallerUpdateDto>(apiResponse);

                return checkInstallerUpdateDto.IsUpdateExist;
            }
            catch (Exception e)
            {
                // The optional culture selects the language of the handled exception message.
                ExceptionHandler.GetExceptionMessage(e, culture.GetLanguageEnum());
                return false;
            }
        }
    }
}
