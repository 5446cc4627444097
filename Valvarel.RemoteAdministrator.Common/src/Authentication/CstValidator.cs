using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;

using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CstValidator
    /// </summary>
    public class CstValidator
    {
        /// <summary>
        /// The options
        /// </summary>
        private readonly CstAuthenticationOptions _options;
        /// <summary>
        /// The signing credentials
        /// </summary>
        private readonly SigningCredentials _signingCredentials;

        /// <summary>
        /// Initializes a new instance of the <see cref="CstValidator"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        public CstValidator(CstAuthenticationOptions options)
        {
            _options = options;
            _signingCredentials = new SigningCredentials(_options.IssuerSigningKey, SecurityAlgorithms.HmacSha256Signature);
        }

        /// <summary>
        /// Validates the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="token">The token.</param>
        /// <returns></returns>
        /// <exception cref="SecurityTokenInvalidSignatureException"></exception>
        /// <exception cref="InvalidOperationException">Request does not have neither 'Date' nor 'X-Valvarel-Date' header.</exception>
        /// <exception cref="InvalidOperationException">Request time is too skewed.</exception>
        public ClaimsPrincipal Validate(HttpRequest request, string userName, string token)
        {
            var canonicalizer = new CstCanonicalizer();
            string canonicalizedString = canonicalizer.CanonicalizeHttpRequest(request);

            string signature = InternalSign(canonicalizedString);

            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(signature), Encoding.UTF8.GetBytes(token)))
                throw new SecurityTokenInvalidSignatureException();

            DateTime requestTime;
            if (!GetRequestTime(request, out requestTime))
                throw new InvalidOperationException("Request does not have neither 'Date' nor 'X-Valvarel-Date' header.");

            var requestSkew = _options.SystemClock.UtcNow - requestTime;
            if (requestSkew.Duration() > _options.MaxClockSkew)
                throw new InvalidOperationException("Request time is too skewed.");

            var claims = new List<Claim>()
            {
                new Claim(ClaimTypes.Name, userName),
                new Claim(ClaimTypes.NameIdentifier, userName)
            };

            if (_options.RoleClaimRetriever != null)
            {
                claims.Add(new Claim(ClaimTypes.Role, _options.RoleClaimRetriever.Invoke(userName)));
            }

            // create identity 
            ClaimsIdentity identity = new ClaimsIdentity(claims, _options.AuthenticationScheme);

            return new ClaimsPrincipal(identity);
        }

        /// <summary>
        /// Gets the request time.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        private static bool GetRequestTime(HttpRequest request, out DateTime result)
        {
            var headerValue = request.Headers[CstAuthentication.CustomDateHeader];
            if (string.IsNullOrEmpty(headerValue))
            {
                headerValue = request.Headers["Date"];
            }

            return DateTime.TryParse(headerValue, out result);
        }

        /// <summary>
        /// Internals the sign.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        private string InternalSign(string input)
        {
            string str;
            var factory = _signingCredentials.CryptoProviderFactory ?? _signingCredentials.Key.CryptoProviderFactory;
            var signatureProvider = factory.CreateForSigning(_signingCredentials.Key, _signingCredentials.Algorithm);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                str = Base64UrlEncoder.Encode(signatureProvider.Sign(bytes));
            }
            finally
            {
                factory.ReleaseSignatureProvider(signatureProvider);
            }
            return str;
        }
    }
}
