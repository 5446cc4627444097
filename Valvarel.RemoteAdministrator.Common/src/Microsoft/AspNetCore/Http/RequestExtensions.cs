/*
 * Returns the request target exactly as received, as an absolute Uri, or null when the request,
 * context, features or request feature is missing or the target does not parse as absolute, such
 * as a plain path.
 */
using System;
using Microsoft.AspNetCore.Http.Features;

namespace Microsoft.AspNetCore.Http
{
    public static class RequestExtensions
    {
        public static Uri RawUrl(this HttpRequest request)
        {
            var httpRequestFeature = request?.HttpContext?.Features?.Get<IHttpRequestFeature>();
            
            if (httpRequestFeature != null)
            {
                if (Uri.TryCreate(httpRequestFeature.RawTarget, UriKind.Absolute, out var rawUri))
                {
                    return rawUri;
                }
            }

            return null;
        }
    }
}
