/*
 * Builds claims identities for token-authenticated subjects and checks whether an encoded JWT has
 * expired. The expiry check only reads the token's expiry and does not validate its signature.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Principal;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers
{
    public static class AuthenticationHelper
    {
        public static readonly string AgentRole = "Agent";

        public static ClaimsIdentity GetClaimsIdentity(Guid subjectId, string subjectName, string subjectRole)
        {
            // The subject id is written in "N" format (32 hex digits, no hyphens) under the
            // standard name-identifier claim type, and the role goes under the standard role claim
            // type.
            return new ClaimsIdentity(new GenericIdentity(subjectName, "Token"), new[]
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", subjectId.ToString("N")),
                new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", subjectRole)
            });
        }

        /// <summary>
        /// Returns true when the token is empty or expired, so true means "treat as expired".
        /// Example: with ValidTo at 12:00 UTC, the method returns false at 11:59 and true at 12:01.
        /// </summary>
        public static bool DecodeToken(string encodedToken)
        {
            if (string.IsNullOrEmpty(encodedToken))
                return true;

            var handler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = handler.ReadToken(encodedToken) as JwtSecurityToken;

            return DateTime.UtcNow > jwtSecurityToken.ValidTo;
        }
    }
}
