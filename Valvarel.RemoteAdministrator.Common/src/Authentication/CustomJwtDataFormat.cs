using Microsoft.AspNetCore.Authentication;
using Microsoft.IdentityModel.Tokens;

using System;
using System.IdentityModel.Tokens.Jwt;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Reads the cookie ticket from the encoded JWT that the console writes as the cookie value.
    /// </summary>
    public class CustomJwtDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        /// <summary>
        /// The authentication scheme of the tickets read
        /// </summary>
        private const string AuthenticationScheme = "Cookies";

        private readonly string _algorithm;
        private readonly TokenValidationParameters _validationParameters;

        public CustomJwtDataFormat(string algorithm, TokenValidationParameters validationParameters)
        {
            _algorithm = algorithm;
            _validationParameters = validationParameters;
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            return Unprotect(protectedText, null);
        }

        /// <summary>
        /// Returns null unless the JWT validates and is signed with the expected algorithm.
        /// </summary>
        public AuthenticationTicket Unprotect(string protectedText, string purpose)
        {
            try
            {
                var principal = new JwtSecurityTokenHandler().ValidateToken(protectedText, _validationParameters, out var validToken);
                if (validToken is not JwtSecurityToken jwt || !String.Equals(jwt.Header.Alg, _algorithm, StringComparison.Ordinal))
                {
                    return null;
                }

                return new AuthenticationTicket(principal, new AuthenticationProperties(), AuthenticationScheme);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Not used: the console writes the encoded JWT into the cookie itself.
        /// </summary>
        public string Protect(AuthenticationTicket data)
        {
            throw new NotSupportedException("Cookie tickets are issued as JWTs by the console, not by this format.");
        }

        public string Protect(AuthenticationTicket data, string purpose)
        {
            return Protect(data);
        }
    }
}
