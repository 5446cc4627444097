/*
 * Sets up a syslog log source on the server described by a ValvarelServer through a series of
 * HTTPS calls, each carrying the server's SyslogAuthenticationToken in an SEC header. It first
 * lists the log sources to find one whose protocol parameter equals the given identifier, then
 * lists the editor entries to find one with the expected name. If both exist and no change was
 * requested it stops; otherwise it deletes what it found and recreates it. The rebuild creates a
 * new editor, then its property configuration in the chosen log format, then a log source bound to
 * the resulting type id. The result is an empty string for success, "FoundLogSource" when the
 * identifier belongs to a log source under another name, or otherwise an error text from the
 * server or the exception handler.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler.Models;
using Language = weltaRel.ExceptionHandler.Models.Language;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class SyslogConfigHelper
    {
        /// <summary>
        /// isFoundChange forces the existing entries to be deleted and recreated even when both are
        /// present. Each request is waited on by blocking on Result, so the calling thread stays
        /// busy for every round trip.
        /// </summary>
        public static string CreateDsmEditor(ValvarelServer valvarelServer, string syslogLogSourceIdentifler, bool isFoundChange = false)
        {

            // There are two catch levels: the inner one covers the request sequence, and this one
            // covers creating or disposing the handler and client. Both return the exception
            // handler's English message instead of throwing.
            try
            {
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {

                        try
                        {
                            ///for check exist
                            var jsonObject = new CreateDsmEditor();
                            // The same jsonObject is the body of every request up to and including
                            // the editor creation; the property configuration and the log-source
                            // creation send objects of their own.
                            jsonObject.supported_language_ids.Add(1);
                            // The scheme is prefixed and the path appended directly to Host, so
                            // Host is expected to hold only a host name, with no scheme or
                            // trailing path.
                            var uri = new Uri($"https://{valvarelServer.Host + SyslogApiPath.CreateLogSourcesPath}");
                            var request = new HttpRequestMessage
                            {
                                RequestUri = uri,
                                Method = HttpMethod.Get,
                                Content =
                                    new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonObject)))
                            };
                            request.Content.Headers.ContentType =
                                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                            // The token is added to the content headers, so it travels only
                            // because each request, even a GET or DELETE, has a body.
                            request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);
                            var response = client.SendAsync(request).Result;
                            var retval = response.Content.ReadAsStringAsync().Result;
                            // Server errors are recognised by the text http_response anywhere in
                            // the body, not by the status code; the error's message field is then
                            // returned to the caller.
                            if (retval.Contains("http_response"))
                            {
                                var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                return errorMessage.message;
                            }
                            var isFoundLogSource = false;
                            int foundLogSourceId = 0;
                            var logSourceList = JsonConvert.DeserializeObject<List<LogSource>>(retval);
                            // Only the first log source with a parameter equal to the identifier
                            // counts, because the break fires on the next iteration. Its id is
                            // kept only when its name equals the fixed expected name, so a match
                            // under another name leaves isFoundLogSource true and foundLogSourceId
                            // at 0. Both comparisons are ordinal and case-sensitive.
                            foreach (var logSource in logSourceList)
                            {
                                if (isFoundLogSource)
                                    break;

                                foreach (var parameter in logSource.protocol_parameters)
                                {
                                    if (string.Equals(parameter.value, syslogLogSourceIdentifler))
                                    {
                                        isFoundLogSource = true;
                                        if (logSource.name == "LansaRa Security Center Log Sources")
                                        {
                                            foundLogSourceId = logSource.id;
                                        }
                                    }
                                }
                            }

                            // The second lookup lists the editor entries, using the same body and
                            // header.
                            uri = new Uri($"https://{valvarelServer.Host + SyslogApiPath.CreateDsmEditorPath}");
                            request = new HttpRequestMessage
                            {
                                RequestUri = uri,
                                Method = HttpMethod.Get,
                                Content =
                                    new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonObject)))
                            };
                            request.Content.Headers.ContentType =
                                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                            request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);
                            response = client.SendAsync(request).Result;
                            retval = response.Content.ReadAsStringAsync().Result;
                            if (retval.Contains("http_response"))
                            {
                                var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                return errorMessage.message;
                            }
                            var foundDsmEditorList = JsonConvert.DeserializeObject<List<GetDsmEditor>>(retval);
                            int dsmEditorId = 0;
                            // When several entries have the expected name, the id of the last one
                            // wins.
                            foreach (var dsmEditor in foundDsmEditorList)
                            {
                                if (dsmEditor.name == "LansaRa Security Center")
                                {
                                    dsmEditorId = dsmEditor.id;
                                }
                            }

                            // Example: both ids found with isFoundChange false means the setup
                            // already exists, so nothing is changed and success is reported.
                            if (foundLogSourceId != 0 && dsmEditorId != 0 && !isFoundChange)
                            {
                                return string.Empty;
                            }
                            // From here on, the existing matching entries are removed before being
                            // recreated, starting with the log source.
                            if (foundLogSourceId != 0)
                            {
                                uri = new Uri($"https://{valvarelServer.Host}{SyslogApiPath.CreateLogSourcesPath}/{foundLogSourceId}");
                                request = new HttpRequestMessage
                                {
                                    RequestUri = uri,
                                    Method = HttpMethod.Delete,
                                    Content =
                                        new ByteArrayContent(
                                            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonObject)))
                                };
                                request.Content.Headers.ContentType =
                                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                                request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);
                                response = client.SendAsync(request).Result;
                                retval = response.Content.ReadAsStringAsync().Result;
                                if (retval.Contains("http_response"))
                                {
                                    var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                }
                            }

                            // The editor is kept when the identifier belongs to a log source with
                            // a different name, because that case returns right after without
                            // rebuilding anything.
                            if (dsmEditorId != 0 && !(isFoundLogSource && foundLogSourceId == 0))
                            {
                                uri = new Uri($"https://{valvarelServer.Host}{SyslogApiPath.CreateDsmEditorPath}/{dsmEditorId}");
                                request = new HttpRequestMessage
                                {
                                    RequestUri = uri,
                                    Method = HttpMethod.Delete,
                                    Content =
                                        new ByteArrayContent(
                                            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonObject)))
                                };
                                request.Content.Headers.ContentType =
                                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                                request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);
                                response = client.SendAsync(request).Result;
                                retval = response.Content.ReadAsStringAsync().Result;
                                if (retval.Contains("http_response"))
                                {
                                    var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                }
                            }

                            // Example: the first match has another name, so its id stayed 0,
                            // neither delete ran, and the conflict is reported by this fixed
                            // string.
                            if (isFoundLogSource && foundLogSourceId == 0)
                            {
                                return "FoundLogSource";
                            }
                            // Creates the editor, sending the same jsonObject that the lookups
                            // sent.
                            uri = new Uri($"https://{valvarelServer.Host + SyslogApiPath.CreateDsmEditorPath}");
                            request = new HttpRequestMessage
                            {
                                RequestUri = uri,
                                Method = HttpMethod.Post,
                                Content =
                                    new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jsonObject)))
                            };
                            request.Content.Headers.ContentType =
                                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                            request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);


                            response = client.SendAsync(request).Result;
                            retval = response.Content.ReadAsStringAsync().Result;
                            if (retval.Contains("http_response"))
                            {
                                var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                return errorMessage.message;
                            }

                            // Reached only when the body has no http_response marker; a
                            // non-success status then throws, and the catch below returns the
                            // handler's message.
                            response.EnsureSuccessStatusCode();
                            var jsonObj = (JObject)JsonConvert.DeserializeObject(retval);
                            // The new editor's id becomes the log_source_type_id of the property
                            // configuration.
                            var logSourceTypeId = jsonObj["id"].Value<int>();
                            var configJsonObject = new ConfigDsmEditorProperty();
                            // The discovery type is the member name of the server's LogsFormatType
                            // in ExportedLogsFormat; a value that is not a defined member gives
                            // null.
                            configJsonObject.property_discovery_type = System.Enum.GetName(typeof(ExportedLogsFormat), valvarelServer.LogsFormatType);
                            configJsonObject.log_source_type_id = logSourceTypeId;


                            uri = new Uri($"https://{valvarelServer.Host + SyslogApiPath.ConfigDsmEditorPropertyPath}");
                            request = new HttpRequestMessage
                            {
                                RequestUri = uri,
                                Method = HttpMethod.Post,
                                Content =
                                    new ByteArrayContent(Encoding.UTF8.GetBytes(
                                        JsonConvert.SerializeObject(configJsonObject)))
                            };
                            request.Content.Headers.ContentType =
                                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                            request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);


                            response = client.SendAsync(request).Result;

                            retval = response.Content.ReadAsStringAsync().Result;
                            if (retval.Contains("http_response"))
                            {
                                var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                return errorMessage.message;
                            }
                            response.EnsureSuccessStatusCode();
                            // The log source's type id is read back from this configuration
                            // response instead of reusing the editor id.
                            var configDsmEditorPropertyObj = (JObject)JsonConvert.DeserializeObject(retval);
                            /// end of config

                            var jsonObjectCreateLogSource = new CreateLogSources();
                            // The identifier parameter is what the lookup at the start matches on
                            // later runs; the second parameter sets the payload encoding.
                            var protocolParameter = new ProtocolParameter();
                            protocolParameter.name = "identifier";
                            protocolParameter.id = 0;
                            protocolParameter.value = syslogLogSourceIdentifler;
                            jsonObjectCreateLogSource.protocol_parameters.Add(protocolParameter);
                            protocolParameter = new ProtocolParameter();
                            protocolParameter.name = "incomingPayloadEncoding";
                            protocolParameter.id = 1;
                            protocolParameter.value = "UTF-8";
                            jsonObjectCreateLogSource.protocol_parameters.Add(protocolParameter);
                            jsonObjectCreateLogSource.type_id =
                                configDsmEditorPropertyObj["log_source_type_id"].Value<int>();
                            jsonObjectCreateLogSource.credibility = 10;
                            uri = new Uri($"https://{valvarelServer.Host + SyslogApiPath.CreateLogSourcesPath}");
                            request = new HttpRequestMessage
                            {
                                RequestUri = uri,
                                Method = HttpMethod.Post,
                                Content =
                                    new ByteArrayContent(Encoding.UTF8.GetBytes(
                                        JsonConvert.SerializeObject(jsonObjectCreateLogSource)))
                            };
                            request.Content.Headers.ContentType =
                                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                            request.Content.Headers.Add("SEC", valvarelServer.SyslogAuthenticationToken);


                            response = client.SendAsync(request).Result;
                            // Only the http_response marker is checked on this last reply; any
                            // other body ends in the empty string below.
                            retval = response.Content.ReadAsStringAsync().Result;
                            if (retval.Contains("http_response"))
                            {
                                var errorMessage = JsonConvert.DeserializeObject<SyslogErrorMessage>(retval);
                                return errorMessage.message;
                            }
                        }
                        catch (Exception e)
                        {
                            return weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(e, Language.English);
                        }

                    }

                }
            }

            catch (Exception exception)
            {
                return weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, Language.English);
            }


            // An empty string is the success result, the same one returned when the setup already
            // exists.
            return string.Empty;
        }


    }
}
