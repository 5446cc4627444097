using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Valvarel.RemoteAdministrator.Authentication;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The CST, ApiAuth and cookie schemes that the console and the agent service share.
/// </summary>
[Collection("ValvarelWebHost")]
public class AuthenticationTests
{
    private const string SecretKey = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

    // The schemes as the console's Startup sets them up.
    private static IServiceProvider Services(string connectionString = null)
    {
        LibraryTests.InitWithPlainSettings();
        var services = new ServiceCollection().AddLogging().AddHttpContextAccessor();
        services.AddAuthentication()
            .AddScheme<CstAuthenticationOptions, CstAuthenticationHandler>("CST", "CST", o =>
            {
                o.IssuerSigningKey = new SymmetricSecurityKey(new ValvarelServiceOptions { SecretKey = SecretKey }.SecretKeyBytes);
                o.RoleClaimRetriever = userName => "Agent";
                o.MaxClockSkew = TimeSpan.FromMinutes(15);
            })
            .AddScheme<ApiAuthenticationOptions, ApiAuthenticationHandler>("ApiAuth", "ApiAuth", o =>
            {
                o.RoleClaimRetriever = userName => "ApiAuth";
                o.MaxClockSkew = TimeSpan.FromMinutes(15);
            });
        if (connectionString != null)
            services.AddDbContext<ValvarelDbContext>(o => o.UseCustomContextOptionBuilder(connectionString, DatabaseType.PostgreSql));
        return services.BuildServiceProvider();
    }

    private static Task<AuthenticateResult> Authenticate(IServiceProvider services, string scheme, Action<HttpRequest> prepare)
    {
        var context = new DefaultHttpContext { RequestServices = services.CreateScope().ServiceProvider };
        prepare(context.Request);
        return context.AuthenticateAsync(scheme);
    }

    // Signs the way an agent does: HMAC-SHA256 of the canonical request under the hex-decoded key.
    private static Task<AuthenticateResult> SendCst(IServiceProvider services, DateTime date, string hexKey)
    {
        var dateText = date.ToString("R");
        var canonical = string.Join("\n", "POST", "", "application/json", dateText,
            "x-valvarel-agent:7", "x-valvarel-date:" + dateText, "/api/agents/status", "id:abc", "page:2");
        var token = Base64UrlEncoder.Encode(HMACSHA256.HashData(Convert.FromHexString(hexKey), Encoding.UTF8.GetBytes(canonical)));
        return Authenticate(services, "CST", r =>
        {
            r.Method = "POST";
            r.Path = "/api/Agents/Status";
            r.QueryString = new QueryString("?page=2&Id=AbC");
            r.ContentType = "application/json";
            r.Headers["X-Valvarel-Date"] = dateText;
            r.Headers["X-Valvarel-Agent"] = "7";
            r.Headers.Authorization = "CST agent-1:" + token;
        });
    }

    [Fact]
    public async Task CstAcceptsSignedRecentRequestsOnly()
    {
        var services = Services();

        var accepted = await SendCst(services, DateTime.UtcNow, SecretKey);
        Assert.True(accepted.Succeeded, accepted.Failure?.Message);
        Assert.Equal("agent-1", accepted.Principal.Identity.Name);
        Assert.True(accepted.Principal.IsInRole("Agent"));

        var stale = await SendCst(services, DateTime.UtcNow.AddMinutes(-16), SecretKey);
        Assert.Equal("Request time is too skewed.", stale.Failure?.Message);
        var wronglySigned = await SendCst(services, DateTime.UtcNow, SecretKey.Replace('0', '1'));
        Assert.IsType<SecurityTokenInvalidSignatureException>(wronglySigned.Failure);
        Assert.True((await Authenticate(services, "CST", r => { })).None);
    }

    [Fact]
    public async Task ApiAuthAcceptsStoredUnexpiredKeysOnly()
    {
        using var database = new TestDatabase("valvarel_auth", migrate: false);
        var services = Services(database.Connection);
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvarelDbContext>();
        db.Database.EnsureCreated();
        db.ApiAccessTokens.AddRange(
            new ApiAccessToken { Id = Guid.NewGuid(), Name = "valid", Token = "valid-key", ExpirationTime = DateTime.UtcNow.AddDays(1) },
            new ApiAccessToken { Id = Guid.NewGuid(), Name = "skewed", Token = "skewed-key", ExpirationTime = DateTime.UtcNow.AddMinutes(-5) },
            new ApiAccessToken { Id = Guid.NewGuid(), Name = "expired", Token = "expired-key", ExpirationTime = DateTime.UtcNow.AddMinutes(-20) });
        db.SaveChanges();
        Task<AuthenticateResult> Send(string header) => Authenticate(services, "ApiAuth", r => r.Headers.Authorization = header);

        var accepted = await Send("ApiAuth valid-key");
        Assert.True(accepted.Succeeded, accepted.Failure?.Message);
        // The API controllers read the key back as the Name of the "ApiAuth" identity.
        Assert.Equal("ApiAuth", accepted.Principal.Identity.AuthenticationType);
        Assert.Equal("valid-key", accepted.Principal.Identity.Name);
        Assert.True(accepted.Principal.IsInRole("ApiAuth"));
        Assert.True((await Send("ApiAuth skewed-key")).Succeeded);

        Assert.Equal("The API key has expired.", (await Send("ApiAuth expired-key")).Failure?.Message);
        Assert.Equal("Unknown API key.", (await Send("ApiAuth other-key")).Failure?.Message);
        Assert.True((await Authenticate(services, "ApiAuth", r => { })).None);
    }

    [Fact]
    public void CookieJwtIsReadBackUnderTheValidationParametersAndAlgorithm()
    {
        var key = new SymmetricSecurityKey(Convert.FromHexString(SecretKey + SecretKey));
        var parameters = new TokenValidationParameters
        {
            ValidIssuer = "issuer", ValidAudience = "audience", IssuerSigningKey = key,
            RequireExpirationTime = true, ValidateLifetime = true, ClockSkew = TimeSpan.Zero
        };
        // Written as the console's AuthenticationHelper.IssueTokenAsync writes it.
        string Issue(string algorithm, int validForMinutes) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            "issuer", "audience",
            new[]
            {
                new Claim(JwtRegisteredClaimNames.Sub, "admin"),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            },
            DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(validForMinutes), new SigningCredentials(key, algorithm)));
        var format = new CustomJwtDataFormat(SecurityAlgorithms.HmacSha256, parameters);

        var ticket = format.Unprotect(Issue(SecurityAlgorithms.HmacSha256, 30));
        Assert.Equal("Cookies", ticket.AuthenticationScheme);
        Assert.Equal("admin", ticket.Principal.FindFirst(ClaimTypes.NameIdentifier).Value);

        Assert.Null(format.Unprotect(Issue(SecurityAlgorithms.HmacSha512, 30)));
        Assert.Null(format.Unprotect(Issue(SecurityAlgorithms.HmacSha256, -1)));
        Assert.Null(format.Unprotect(Issue(SecurityAlgorithms.HmacSha256, 30) + "x"));
        Assert.Null(format.Unprotect("not a token"));
    }
}
