/*
 * Runs the given authentication scheme on every request and, when it succeeds, replaces
 * HttpContext.User with the resulting principal before passing control to the next middleware.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

using System;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CstAuthenticationMiddleware
    /// </summary>
    public class CstAuthenticationMiddleware
    {
        /// <summary>
        /// The next
        /// </summary>
        private readonly RequestDelegate _next;
        /// <summary>
        /// The scheme
        /// </summary>
        private readonly string _scheme;

        /// <summary>
        /// Initializes a new instance of the <see cref="CstAuthenticationMiddleware"/> class.
        /// </summary>
        /// <param name="next">The next.</param>
        /// <param name="scheme">The scheme.</param>
        /// <exception cref="ArgumentNullException">scheme</exception>
        public CstAuthenticationMiddleware(RequestDelegate next, string scheme)
        {
            _next = next;
            // A null scheme is rejected at construction, while next is stored without a check.
            _scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
        }

        /// <summary>
        /// Invokes the specified HTTP context.
        /// </summary>
        /// <param name="httpContext">The HTTP context.</param>
        /// <returns></returns>
        public async Task Invoke(HttpContext httpContext)
        {
            // The request is never short-circuited: on failure or no result the existing User is
            // kept and the pipeline continues, which leaves rejection to authorization.
            var authResult = await httpContext.AuthenticateAsync(_scheme);
            if (authResult.Succeeded == true)
            {
                // Setting User here lets endpoints read the CST principal, including the role
                // claim that AgentHandler checks.
                httpContext.User = authResult.Principal;
            }

            // Call the next delegate/middleware in the pipeline
            await _next(httpContext);
        }
    }
}
