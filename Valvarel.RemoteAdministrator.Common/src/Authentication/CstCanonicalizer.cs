/*
 * Turns an HTTP request into the newline-separated text that CstValidator signs, so that client
 * and server produce identical strings for the same request. The order is fixed: method,
 * Content-MD5, Content-Type, date, X-Valvarel- headers, then path with query. A missing header
 * adds an empty line rather than being skipped, which keeps every element at its position.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

using System;
using System.Linq;
using System.Text;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CstCanonicalizer
    /// </summary>
    public class CstCanonicalizer
    {
        /// <summary>
        /// Canonicalizes the HTTP request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public string CanonicalizeHttpRequest(HttpRequest request)
        {
            var canonicalizedString = new CanonicalizedString(request.Method);
            canonicalizedString.Append((string)request.Headers["Content-MD5"]);
            canonicalizedString.Append((string)request.Headers["Content-Type"]);

            AppendCanonicalizedDateHeader(canonicalizedString, request);
            AppendCanonicalizedHeaders(canonicalizedString, request);

            var canonicalizedResource = BuildCanonicalizedResource(request);
            canonicalizedString.Append(canonicalizedResource);

            return canonicalizedString.ToString();
        }

        /// <summary>
        /// Appends the canonicalized date header.
        /// </summary>
        /// <param name="canonicalizedString">The canonicalized string.</param>
        /// <param name="request">The request.</param>
        private static void AppendCanonicalizedDateHeader(CanonicalizedString canonicalizedString, HttpRequest request)
        {
            // X-Valvarel-Date takes precedence and Date is the fallback, the same order
            // CstValidator uses to read the request time.
            StringValues date = request.Headers[CstAuthentication.CustomDateHeader];
            if (String.IsNullOrEmpty(date))
            {
                date = request.Headers["Date"];
            }
            canonicalizedString.Append(date);
        }

        /// <summary>
        /// Appends the canonicalized headers.
        /// </summary>
        /// <param name="canonicalizedString">The canonicalized string.</param>
        /// <param name="request">The request.</param>
        private static void AppendCanonicalizedHeaders(CanonicalizedString canonicalizedString, HttpRequest request)
        {
            // Headers are sorted case-insensitively and their names lowercased, so header order
            // and casing in the request do not change the result.
            foreach (var header in request.Headers.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var canonicalizedHeaderName = header.Key.ToLowerInvariant();
                if (canonicalizedHeaderName.StartsWith(CstAuthentication.CustomHeaderPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // StringValues joins multiple values with commas. X-Valvarel-Date also matches
                    // the prefix, so it appears here a second time as x-valvarel-date:value.
                    canonicalizedString.Append(canonicalizedHeaderName + ":" + header.Value);
                }
            }
        }

        /// <summary>
        /// Builds the canonicalized resource.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        private static string BuildCanonicalizedResource(HttpRequest request)
        {
            // When Path is empty, the resource is built from the value returned by RawUrl();
            // otherwise it is built from Path and the parsed Query. Both branches produce the same
            // format.
            if (request.Path.ToString() is string pathOnly && String.IsNullOrEmpty(pathOnly))
            {
                var uri = request.RawUrl();
                var canonicalizedResource = new StringBuilder(uri.AbsolutePath.ToLowerInvariant());

                var queryValues = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);

                // Keys are sorted before they are lowercased, and values are lowercased too, so
                // path /api/Items with query ?b=X&a=1 becomes "/api/items\na:1\nb:x".
                foreach (var queryValue in queryValues.OrderBy(x => x.Key))
                {
                    var key = queryValue.Key.ToLowerInvariant();
                    StringValues value = queryValue.Value;
                    var combinedValue = value.ToString().ToLowerInvariant();

                    canonicalizedResource.Append('\n');
                    canonicalizedResource.Append(key);
                    canonicalizedResource.Append(':');

                    canonicalizedResource.Append(combinedValue);
                }

                return canonicalizedResource.ToString();
            }
            else
            {
                StringBuilder canonicalizedResource = new StringBuilder(request.Path.ToString().ToLowerInvariant());
                // Applies the same key sorting and lowercasing as the branch above, this time to
                // the already parsed Query collection.
                foreach (var queryValue in request.Query.OrderBy(x => x.Key))
                {
                    var key = queryValue.Key.ToLowerInvariant();
                    StringValues value = queryValue.Value;
                    var combinedValue = value.ToString().ToLowerInvariant();

                    canonicalizedResource.Append('\n');
                    canonicalizedResource.Append(key);
                    canonicalizedResource.Append(':');

                    canonicalizedResource.Append(combinedValue);
                }
                return canonicalizedResource.ToString();
            }
        }
    }
}
