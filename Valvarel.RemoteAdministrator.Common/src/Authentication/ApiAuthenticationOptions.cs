using Microsoft.AspNetCore.Authentication;

using System;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Options of the "ApiAuth" scheme, which accepts the public API's stored access keys.
    /// </summary>
    public class ApiAuthenticationOptions : AuthenticationSchemeOptions
    {
        /// <summary>
        /// The authorization scheme, also the word before the key in the Authorization header.
        /// </summary>
        public const string AuthorizationScheme = "ApiAuth";

        /// <summary>
        /// Gets the authentication scheme.
        /// </summary>
        public string AuthenticationScheme => AuthorizationScheme;

        /// <summary>
        /// Gets or sets the role claim retriever; it gets the key.
        /// </summary>
        public Func<string, string> RoleClaimRetriever { get; set; }

        /// <summary>
        /// Gets or sets how long past its expiration time a key is still accepted.
        /// </summary>
        public TimeSpan MaxClockSkew { get; set; }
    }
}
