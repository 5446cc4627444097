/*
 * Holds the settings CstValidator needs for one CST scheme: the HMAC signing key, an optional
 * function that maps a user name to a role, the allowed clock skew and the clock used to measure
 * it. SystemClock is not set here; CstAuthenticationHandler fills it in on each request before
 * validation. AuthenticationScheme is fixed to the CST constant and names both the ticket and the
 * identity.
 */
using Valvarel.RemoteAdministrator.Common.Core;

using Microsoft.AspNetCore.Authentication;
using Microsoft.IdentityModel.Tokens;

using System;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CstAuthenticationOptions
    /// </summary>
    public class CstAuthenticationOptions : AuthenticationSchemeOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CstAuthenticationOptions"/> class.
        /// </summary>
        public CstAuthenticationOptions()
        {
            // AgentMaxClockSkew() is read as a number of minutes, so a value of 5 lets a request
            // be dated up to five minutes before the server's current UTC time.
            MaxClockSkew = TimeSpan.FromMinutes(ValvarelWebHost.AgentMaxClockSkew());
        }

        /// <summary>
        /// Gets the authentication scheme.
        /// </summary>
        /// <value>
        /// The authentication scheme.
        /// </value>
        public string AuthenticationScheme => CstAuthentication.AuthorizationScheme;

        /// <summary>
        /// Validates this instance.
        /// </summary>
        public override void Validate()
        {
        }

        /// <summary>
        /// Gets or sets the issuer signing key.
        /// </summary>
        /// <value>
        /// The issuer signing key.
        /// </value>
        public SecurityKey IssuerSigningKey { get; set; }

        /// <summary>
        /// Gets or sets the name claim type retriever.
        /// </summary>
        /// <value>
        /// The name claim type retriever.
        /// </value>
        public Func<string, string> NameClaimTypeRetriever { get; set; }

        /// <summary>
        /// Gets or sets the role claim retriever.
        /// </summary>
        /// <value>
        /// The role claim retriever.
        /// </value>
        public Func<string, string> RoleClaimRetriever { get; set; }

        /// <summary>
        /// Gets or sets the max clock skew.
        /// </summary>
        /// <value>
        /// The max clock skew.
        /// </value>
        public TimeSpan MaxClockSkew { get; set; }

        /// <summary>
        /// Gets or sets the system clock.
        /// </summary>
        /// <value>
        /// The system clock.
        /// </value>
        public ISystemClock SystemClock { get; set; }
    }
}
