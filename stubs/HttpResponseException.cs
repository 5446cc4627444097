// Replacement for ASP.NET Web API's System.Web.Http.HttpResponseException, which no package
// serves for this framework: an exception that carries the HTTP response to send.
using System;
using System.Net;
using System.Net.Http;

namespace System.Web.Http
{
    public class HttpResponseException : Exception
    {
        public HttpResponseException(HttpStatusCode statusCode)
            : this(new HttpResponseMessage(statusCode))
        {
        }

        public HttpResponseException(HttpResponseMessage response)
            : base($"Processing of the HTTP request resulted in an exception ({(int)response.StatusCode}).")
        {
            Response = response;
        }

        public HttpResponseMessage Response { get; }
    }
}
