/*
 * Builds and inspects JWTs. GetClaimsIdentity shapes an identity from an id, a name and a role,
 * and IssueTokenAsync turns an identity plus JwtIssuerOptions into a signed, encoded token along
 * with its lifetime. The remaining helpers validate the options, read times from tokens and map
 * session-length flags to minutes.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Options;
using Microsoft.IdentityModel.Tokens;


namespace Valvarel.RemoteAdministrator.Controllers;

public static class AuthenticationHelper
{
    public static readonly string AgentRole = "Agent";
    public static readonly string UserRole = "User";
    public static readonly string ApiRole = "ApiAuth";

    public static ClaimsIdentity GetClaimsIdentity(Guid subjectId, string subjectName, string subjectRole)
    {
        // The identity's Name is subjectName and its authentication type is "Token". The id is
        // written in "N" format, which is 32 hex digits without hyphens.
        return new ClaimsIdentity(new GenericIdentity(subjectName, "Token"), new Claim[]
        {
            new(ClaimTypes.NameIdentifier, subjectId.ToString("N")),
            new(ClaimTypes.Role, subjectRole)
        });
    }

    public static async Task<AuthenticationToken> IssueTokenAsync(ClaimsIdentity identity, JwtIssuerOptions options, int validForMinutes)
    {

        // The sub claim carries the identity Name, so the subject is the name rather than the id
        // claim.
        var subject = new Claim(JwtRegisteredClaimNames.Sub, identity.Name);

        // Iat comes from options.IssuedAt, while Exp is counted from the current UTC time. For
        // example, validForMinutes 30 at 12:00 UTC gives an Exp of 12:30 in Unix seconds.
        var jwtClaims = new[]
        {
            subject,
            new Claim(JwtRegisteredClaimNames.Jti, await options.JtiGenerator()),
            new Claim(JwtRegisteredClaimNames.Iat, new DateTimeOffset(options.IssuedAt).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new Claim(JwtRegisteredClaimNames.Exp, DateTimeOffset.UtcNow.AddMinutes(validForMinutes).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            identity.FindFirst("CustomClaim")
        };

        // Create the JWT security token and encode it.
        var jwt = new JwtSecurityToken(
            issuer: options.Issuer,
            audience: options.Audience,
            claims: jwtClaims,
            notBefore: options.NotBefore,
            expires: DateTime.UtcNow.Add(TimeSpan.FromMinutes(validForMinutes)),
            signingCredentials: options.SigningCredentials);

        // WriteToken signs with options.SigningCredentials and emits the compact
        // header.payload.signature form.
        var encodedJwt = new JwtSecurityTokenHandler().WriteToken(jwt);

        // Serialize and return the response
        return new AuthenticationToken(encodedJwt, TimeSpan.FromMinutes(validForMinutes));
    }

    /// <summary>
    /// Returns true when the token counts as expired, meaning the string is empty or ValidTo is
    /// earlier than now. The token is only read, and no signature validation happens here.
    /// </summary>
    public static bool DecodeToken(string encodedToken)
    {
        if (string.IsNullOrEmpty(encodedToken))
            return true;

        var handler = new JwtSecurityTokenHandler();
        var jsonToken = handler.ReadToken(encodedToken) as JwtSecurityToken;

        if (DateTime.UtcNow > jsonToken.ValidTo)
            return true;

        return false;
    }

    public static DateTime RemoveMilliseconds(DateTime dateTime)
    {
        // Drops the sub-second part and stamps the result as Utc without converting it, so
        // 10:15:30.789 local time becomes 10:15:30 marked UTC.
        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, DateTimeKind.Utc);
    }

    public static void ThrowIfInvalidOptions(JwtIssuerOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        // Zero and negative spans are both rejected.
        if (options.ValidFor <= TimeSpan.Zero)
        {
            throw new ArgumentException("Must be a non-zero TimeSpan.", nameof(JwtIssuerOptions.ValidFor));
        }

        if (options.SigningCredentials == null)
        {
            throw new ArgumentNullException(nameof(JwtIssuerOptions.SigningCredentials));
        }

        if (options.JtiGenerator == null)
        {
            throw new ArgumentNullException(nameof(JwtIssuerOptions.JtiGenerator));
        }
    }

    public static DateTime? GetTokenValidFrom(string jwtToken)
    {
        var tokenHandler = new JwtSecurityTokenHandler();
        var token = tokenHandler.ReadJwtToken(jwtToken);
        // ValidFrom is read from the nbf claim without validation, and a token without nbf yields
        // DateTime.MinValue.
        return token.ValidFrom;
    }

    public static int GetUserExpireTimeMinute(ExpiredTimeFlag expiredTime)
    {
        // Any value not listed, including Undefined or combined flags, falls back to 30 minutes.
        switch (expiredTime)
        {
            case ExpiredTimeFlag.FifteenMinute:
                return 15;
            case ExpiredTimeFlag.OneHour:
                return 60;
            case ExpiredTimeFlag.ThreeHour:
                return 180;
            case ExpiredTimeFlag.SixHour:
                return 360;
            default:
                return 30;
        }
    }
}
