/*
 * ASP.NET Core middleware that rewrites request input before the rest of the pipeline sees it.
 * Each query value, each string route value and the string values of a JSON body pass through
 * Sanitize, which strips tag-like text, rewrites onerror= and trims. The rewritten request then
 * goes to the next delegate, so only components placed after this one see the changed input.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Core
{
    public class InputSanitizationMiddleware
    {
        private readonly RequestDelegate _next;

        public InputSanitizationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Sanitize query parameters
            var sanitizedQuery = new System.Collections.Generic.Dictionary<string, Microsoft.Extensions.Primitives.StringValues>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in context.Request.Query.Keys)
            {
                // Each value of a key is sanitized on its own.
                sanitizedQuery[key] = context.Request.Query[key].Select(Sanitize).ToArray();
            }
            // Replacing the whole query collection means later readers see only the rewritten
            // values, and keys keep their case-insensitive lookup.
            context.Request.Query = new QueryCollection(sanitizedQuery);

            // Sanitize route data
            foreach (var key in context.Request.RouteValues.Keys.ToList())
            {
                // Keys are copied with ToList first because entries are overwritten inside the
                // loop; values that are not strings are left alone.
                if (context.Request.RouteValues[key] is string routeParam)
                {
                    context.Request.RouteValues[key] = Sanitize(routeParam);
                }
            }

            // Sanitize JSON body
            if (context.Request.ContentType != null && context.Request.ContentType.Contains("application/json"))
            {
                // Buffering makes the body seekable, so it can be read here and rewound for later
                // readers.
                context.Request.EnableBuffering();

                // The last argument leaves the body stream open when the reader is disposed.
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, true, -1, true);
                var body = await reader.ReadToEndAsync();
                // Rewinding matters when the body is blank and is therefore not replaced below.
                context.Request.Body.Position = 0;

                // Avoid processing empty body
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var sanitizedBody = SanitizeJson(body);
                    // Later components read this new stream, which starts at position 0.
                    context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(sanitizedBody));
                }
            }

            await _next(context);
        }

        private string Sanitize(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Remove HTML/JS tags
            var sanitized = Regex.Replace(input, "<.*?>", string.Empty);

            // Additional sanitization (remove script tags and JS events)
            sanitized = sanitized.Replace("<script", "", StringComparison.OrdinalIgnoreCase);
            sanitized = sanitized.Replace("</script", "", StringComparison.OrdinalIgnoreCase);
            sanitized = sanitized.Replace("onerror=", "on_error=", StringComparison.OrdinalIgnoreCase);

            return sanitized.Trim();
        }

        private string SanitizeJson(string input)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    Console.WriteLine("Empty or null JSON body detected.");
                    return input;
                }

                // Newtonsoft turns nested objects into JObject, which the nested branch below sanitizes in turn.
                var obj = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(input);
                // Top-level string values are sanitized; numbers, Booleans, arrays and nulls are
                // written back unchanged.
                foreach (var key in obj.Keys.ToList())
                {
                    if (obj[key] is string value)
                    {
                        obj[key] = Sanitize(value);
                    }
                    else if (obj[key] is Newtonsoft.Json.Linq.JObject nestedObj)
                    {
                        // The nested object goes through SanitizeJson as text and comes back as a
                        // JObject, so the same rules apply at every depth of nested objects.
                        obj[key] = JsonConvert.DeserializeObject(SanitizeJson(JsonConvert.SerializeObject(nestedObj)));
                    }
                }
                return JsonConvert.SerializeObject(obj);
            }
            catch (Exception)
            {
                // Any parse failure, such as a top-level array, a literal null or invalid JSON,
                // returns the input as it came.
                return input;
            }
        }
    }
}
