/*
 * Authenticates requests that carry an Authorization header of the form "CST user:signature".
 * HandleAuthenticateAsync parses the header with ParseAuthorizationToken, hands the clock to the
 * options and lets CstValidator recompute the signature over the canonicalized request and check
 * its time. A missing or malformed header yields NoResult, a validator exception yields Fail with
 * that exception, and a returned principal is wrapped in a ticket for the CST scheme. Anything
 * thrown outside the validator is logged and rethrown.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CstAuthenticationHandler
    /// </summary>
    public class CstAuthenticationHandler : AuthenticationHandler<CstAuthenticationOptions>
    {
        /// <summary>
        /// The authorization prefix
        /// </summary>
        private const string AuthorizationPrefix = "CST ";
        /// <summary>
        /// The clock
        /// </summary>
        private ISystemClock _clock;

        /// <summary>
        /// Initializes a new instance of the <see cref="CstAuthenticationHandler"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="encoder">The encoder.</param>
        /// <param name="clock">The clock.</param>
        public CstAuthenticationHandler(IOptionsMonitor<CstAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder, ISystemClock clock)
            : base(options, logger, encoder, clock)
        {
            // The clock is kept so it can be copied into Options on each request, where
            // CstValidator reads it for the skew check.
            _clock = clock;
        }

        /// <summary>
        /// Authenticates the request by its CST authorization header.
        /// </summary>
        /// <returns></returns>
        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            try
            {
                var authorizationToken = ParseAuthorizationToken();
                if (authorizationToken == null)
                {
                    // Returns NoResult rather than Fail, so this scheme does not reject requests
                    // without a CST header and other schemes or anonymous endpoints still apply.
                    return AuthenticateResult.NoResult();
                }

                ClaimsPrincipal claimsPrincipal = null;
                Exception lastException = null;
                try
                {
                    // This must happen before Validate runs, because Validate reads
                    // SystemClock.UtcNow from these options.
                    Options.SystemClock = _clock;

                    var validator = new CstValidator(Options);

                    claimsPrincipal = validator.Validate(Request, authorizationToken.UserName, authorizationToken.Token);
                }
                catch (Exception ex)
                {
                    weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                    Logger.TokenValidationFailed(authorizationToken.UserName, ex);
                    lastException = ex;
                }

                // The principal stays null only when the validator threw, so lastException is the
                // cause passed to Fail.
                if (claimsPrincipal == null)
                {
                    return AuthenticateResult.Fail(lastException);
                }
                Logger.TokenValidationSucceeded();

                // Create ticket
                var authenticationTicket = new AuthenticationTicket(claimsPrincipal, new AuthenticationProperties(), Options.AuthenticationScheme);

                return AuthenticateResult.Success(authenticationTicket);
            }
            catch (Exception ex)
            {
                weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                Logger.ErrorProcessingMessage(ex);
                // Rethrowing keeps the original stack trace and lets the authentication pipeline
                // see the error.
                throw;
            }
        }

        /// <summary>
        /// Class CstAuthorizationToken
        /// </summary>
        public class CstAuthorizationToken
        {
            /// <summary>
            /// Gets or sets the name of the user.
            /// </summary>
            /// <value>
            /// The name of the user.
            /// </value>
            public string UserName { get; set; }
            /// <summary>
            /// Gets or sets the token.
            /// </summary>
            /// <value>
            /// The token.
            /// </value>
            public string Token { get; set; }

            /// <summary>
            /// Converts to string.
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Yields the same user:token form that the header carried after its prefix.
                return UserName + ":" + Token;
            }
        }

        /// <summary>
        /// Parses the authorization token.
        /// </summary>
        /// <returns></returns>
        private CstAuthorizationToken ParseAuthorizationToken()
        {
            string authorizationHeader = Request.Headers["Authorization"];
            // The prefix check is case-sensitive and includes the trailing space, so "cst " or a
            // bare "CST" gives null and therefore NoResult.
            if (!String.IsNullOrEmpty(authorizationHeader) && authorizationHeader.StartsWith(AuthorizationPrefix))
            {
                string cstSegment = authorizationHeader.Substring(AuthorizationPrefix.Length).Trim();
                // Exactly two parts are required: "CST agent1:abc" gives UserName agent1 and Token
                // abc, while a colon inside the user name gives three parts and null. The expected
                // token is Base64Url text from the signer, which contains no colon.
                var tokenSplitColons = cstSegment.Split(':');
                if (tokenSplitColons.Length == 2)
                {
                    var authorizationToken = new CstAuthorizationToken { UserName = tokenSplitColons[0], Token = tokenSplitColons[1] };
                    return authorizationToken;
                }
            }
            return null;
        }
    }
}
