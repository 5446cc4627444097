using Valvarel.RemoteAdministrator.Models;

using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Authenticates "Authorization: ApiAuth &lt;key&gt;" against the stored, unexpired API access keys.
    /// </summary>
    public class ApiAuthenticationHandler : AuthenticationHandler<ApiAuthenticationOptions>
    {
        /// <summary>
        /// The authorization prefix
        /// </summary>
        private const string AuthorizationPrefix = ApiAuthenticationOptions.AuthorizationScheme + " ";

        public ApiAuthenticationHandler(IOptionsMonitor<ApiAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        /// <summary>
        /// The identity is of type "ApiAuth" and its Name is the key, as the API controllers read it.
        /// </summary>
        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string authorizationHeader = Request.Headers["Authorization"];
            if (String.IsNullOrEmpty(authorizationHeader) || !authorizationHeader.StartsWith(AuthorizationPrefix))
            {
                return AuthenticateResult.NoResult();
            }

            string key = authorizationHeader.Substring(AuthorizationPrefix.Length).Trim();
            if (key.Length == 0)
            {
                return AuthenticateResult.NoResult();
            }

            var dbContext = Context.RequestServices.GetService<ValvarelDbContext>();
            if (dbContext == null)
            {
                return AuthenticateResult.Fail("No database context to look the API key up in.");
            }

            var accessToken = await dbContext.ApiAccessTokens.AsNoTracking().FirstOrDefaultAsync(x => x.Token == key, Context.RequestAborted);
            if (accessToken == null)
            {
                return AuthenticateResult.Fail("Unknown API key.");
            }

            // Expiration times are kept in UTC.
            if (accessToken.ExpirationTime + Options.MaxClockSkew < TimeProvider.GetUtcNow().UtcDateTime)
            {
                return AuthenticateResult.Fail("The API key has expired.");
            }

            var claims = new List<Claim>()
            {
                new Claim(ClaimTypes.Name, key),
                new Claim(ClaimTypes.NameIdentifier, key)
            };

            if (Options.RoleClaimRetriever != null)
            {
                claims.Add(new Claim(ClaimTypes.Role, Options.RoleClaimRetriever.Invoke(key)));
            }

            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Options.AuthenticationScheme));
            return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
        }
    }
}
