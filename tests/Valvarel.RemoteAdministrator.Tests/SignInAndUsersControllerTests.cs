using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Xunit;
using static Valvarel.RemoteAdministrator.Tests.ConsoleServer;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Sign-in, verification, sessions, console users and API keys, through the started console server.
/// </summary>
[Collection("console")]
public class SignInAndUsersControllerTests
{
    private readonly ConsoleServer _server;

    public SignInAndUsersControllerTests(ConsoleServer server) => _server = server;

    [Fact]
    public async Task FirstAdministratorRegistersOnceAndSignsIn()
    {
        var client = await _server.SignInAsync();

        using var anonymous = _server.Client();
        Assert.Equal("true", await anonymous.GetStringAsync("api/Users/isRegistrationCompleted"));
        var again = await anonymous.PostAsync("api/Users/registerForFirstTime", Json(new { name = "second", password = "x" }));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        var claims = (JArray)await ReadAsync(await client.GetAsync("api/Authorization/claims"));
        Assert.Contains(claims, c => (string)c["value"] == AdminName);
    }

    [Theory]
    [InlineData(AdminName, "wrong-password")]
    [InlineData("nobody", AdminPassword)]
    public async Task WrongCredentialsAreRefused(string userName, string password)
    {
        await _server.SignInAsync();
        using var client = _server.Client();
        Assert.Equal(422, (int)(await SignInAsync(client, userName, password))["resultCode"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Authorization/claims")).StatusCode);
    }

    [Fact]
    public async Task TokenRefreshesUntilSignOut()
    {
        var client = await _server.SignInAsync();
        var body = Json(new { lastAccessTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        Assert.Equal(200, (int)(await ReadAsync(await client.PostAsync("api/Authorization/refreshValidation", body)))["resultCode"]);

        Assert.Equal("true", await (await client.PostAsync("api/Authorization/signOut", null)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Authorization/claims")).StatusCode);
        Assert.Equal(422, (int)(await ReadAsync(await client.PostAsync("api/Authorization/refreshValidation", body)))["resultCode"]);

        // A refresh token past its expiry gives no new token, whatever last access time the client sends.
        var expired = (ConsoleClient)await _server.SignInAsync();
        var refreshId = Guid.Parse(expired.Cookies.GetAllCookies().Single(c => c.Name == "refresh_id").Value);
        using (var db = _server.Database.Context())
            await db.UserTokens.Where(x => x.Id == refreshId).ExecuteUpdateAsync(x => x.SetProperty(t => t.CreationTime, DateTime.UtcNow.AddMinutes(-10)).SetProperty(t => t.ExpireTime, DateTime.UtcNow.AddMinutes(-1)));
        var inWindow = Json(new { lastAccessTime = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds() });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await expired.PostAsync("api/Authorization/refreshValidation", inWindow)).StatusCode);
    }

    [Fact]
    public async Task UsersAreCreatedDeactivatedAndDeleted()
    {
        var admin = await _server.SignInAsync();
        var (id, _) = await CreateUserAsync(admin, "operator1");
        Assert.Contains(await UserNamesAsync(admin), n => n == "operator1");

        await ReadAsync(await admin.PutAsync($"api/Users/{id}/false/0/changeUserStatus", null));
        var user = (JObject)await ReadAsync(await admin.GetAsync($"api/Users/{id}"));
        Assert.Equal("operator1", (string)user["name"]);
        Assert.False((bool)(await _server.Database.Context().Users.SingleAsync(x => x.Id == id)).IsActive);

        await ReadAsync(await admin.DeleteAsync($"api/Users/{id}/{(long)PageId.DeleteUserFull}"));
        Assert.DoesNotContain(await UserNamesAsync(admin), n => n == "operator1");
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"api/Users/{Guid.NewGuid()}/0")).StatusCode);
    }

    [Fact]
    public async Task UserIsEditedAsTheConsoleSendsIt()
    {
        var admin = await _server.SignInAsync();
        var (id, _) = await CreateUserAsync(admin, "editor1");
        var user = (JObject)await ReadAsync(await admin.GetAsync($"api/Users/{id}"));
        user["fullName"] = "Edited Name";
        await ReadAsync(await admin.PostAsync($"api/Users/{id}", Json(user)));
        Assert.Equal("Edited Name", (string)((JObject)await ReadAsync(await admin.GetAsync($"api/Users/{id}")))["fullName"]);

        // new groups keep the excluded extensions of the console's setting that the user did not make
        var extension = ".keep" + Guid.NewGuid().ToString("N")[..6];
        using (var db = _server.Database.Context())
        {
            db.Settings.Add(new Setting { Id = Guid.NewGuid(), Key = "ExcludedExtensions", Value = extension });
            db.SaveChanges();
        }
        user["permittedGroupIds"] = new JArray(_server.NewGroup());
        await ReadAsync(await admin.PostAsync($"api/Users/{id}", Json(user)));
        using (var db = _server.Database.Context())
            Assert.Contains(db.Settings.Where(x => x.Key == "ExcludedExtensions").ToList(), x => x.Value.Split('|').Contains(extension));
        // a user who has groups is given others
        user["permittedGroupIds"] = new JArray(_server.NewGroup());
        await ReadAsync(await admin.PostAsync($"api/Users/{id}", Json(user)));
    }

    [Fact]
    public async Task LoginTimeRestrictionRefusesSignIn()
    {
        var admin = await _server.SignInAsync();
        var (_, password) = await CreateUserAsync(admin, "nightshift",
            new JObject { ["loginUserRestrictionDto"] = new JObject { ["isLoginRestrictionEnable"] = true, ["sumOfDayIds"] = 0 } });
        using var client = _server.Client();
        var answer = await SignInAsync(client, "nightshift", password);
        Assert.True((bool)answer["permittedExpiredLogin"], answer.ToString());
    }

    [Fact]
    public async Task MailCodeVerifiesTheAddressAndResetLinkIsMailed()
    {
        var admin = await _server.SignInAsync();
        var (id, password) = await CreateUserAsync(admin, "mailer", new JObject { ["email"] = "mailer@example.test" });
        using var client = _server.Client();
        Assert.Equal(200, (int)(await SignInAsync(client, "mailer", password))["resultCode"]);

        var request = Json(new { email = "mailer@example.test", culture = "en" });
        Assert.Equal(200, (int)(await ReadAsync(await client.PostAsync("api/Verification/send-code", request)))["code"]);
        var code = Regex.Match(_server.LastMailTo("mailer@example.test"), @"<b>(\d{6})</b>").Groups[1].Value;
        var verify = Json(new { id, email = "mailer@example.test", code });
        Assert.Equal(200, (int)(await ReadAsync(await client.PostAsync("api/Verification/verify-code", verify)))["code"]);
        Assert.True((await _server.Database.Context().Users.SingleAsync(x => x.Id == id)).IsVerified);

        // With two-factor sign-in, verify-2fa takes the code that the sign-in mailed, not one that send-code mailed.
        using (var db = _server.Database.Context())
            await db.Users.Where(x => x.Id == id).ExecuteUpdateAsync(x => x.SetProperty(u => u.Is2FAEnabled, true));
        using var twoFactor = _server.Client();
        Assert.True((bool)(await SignInAsync(twoFactor, "mailer", password))["isVerify"]);
        var signInCode = Regex.Match(_server.LastMailTo("mailer@example.test"), @"<b>(\d{6})</b>").Groups[1].Value;
        await ReadAsync(await twoFactor.PostAsync("api/Verification/send-code", request));
        var mailedCode = Regex.Match(_server.LastMailTo("mailer@example.test"), @"<b>(\d{6})</b>").Groups[1].Value;
        Assert.Equal(410, (int)(await ReadAsync(await twoFactor.PostAsync("api/Verification/verify-2fa", Json(new { id, email = "mailer@example.test", code = mailedCode }))))["code"]);
        Assert.Equal(200, (int)(await ReadAsync(await twoFactor.PostAsync("api/Verification/verify-2fa", Json(new { id, email = "mailer@example.test", code = signInCode }))))["code"]);
        Assert.Equal(HttpStatusCode.OK, (await twoFactor.GetAsync("api/Authorization/claims")).StatusCode);

        // A link is sent at most every two minutes per user: the sign-in's token is made older.
        using (var db = _server.Database.Context())
        {
            await db.UserTokens.Where(x => x.UserId == id).ExecuteUpdateAsync(x => x.SetProperty(t => t.CreationTime, DateTime.UtcNow.AddMinutes(-3)));
        }
        Assert.Equal(200, (int)(await ReadAsync(await client.PostAsync("api/Verification/send-reset-link", request)))["code"]);
        var link = Regex.Match(_server.LastMailTo("mailer@example.test"), @"new-password\?userId=([^&]+)&token=([^""]+)");
        Assert.Equal(id.ToString(), link.Groups[1].Value);
        await ReadAsync(await client.GetAsync($"api/Users/resetPassword?userId={id}&token={link.Groups[2].Value}"));
    }

    [Theory]
    [InlineData("unknown@example.test", 404)]
    [InlineData("admin@example.test", 403)]
    public async Task ResetLinkNeedsAVerifiedAddress(string email, int code)
    {
        using var client = _server.Client();
        await _server.SignInAsync();
        var answer = await ReadAsync(await client.PostAsync("api/Verification/send-reset-link", Json(new { email, culture = "en" })));
        Assert.Equal(code, (int)answer["code"]);
    }

    [Fact]
    public async Task ForgotPasswordNeedsTheUsersOwnLicenceKey()
    {
        await _server.SignInAsync();
        using var client = _server.Client();
        var body = Json(new { userName = AdminName, licenseKey = "ANY-KEY", isInfoCorrect = true, newPassword = "Changed-1" });
        Assert.Equal((int)ForgotPasswordResult.Failed, (int)await ReadAsync(await client.PostAsync("api/Users/ForgotPassword", body)));
        Assert.Equal(200, (int)(await SignInAsync(client, AdminName, AdminPassword))["resultCode"]);
    }

    [Fact]
    public async Task ActiveSessionIsListedAndTerminated()
    {
        var admin = (ConsoleClient)await _server.SignInAsync();
        var adminId = (await _server.Database.Context().Users.SingleAsync(x => x.Name == AdminName)).Id;
        var terminated = new TaskCompletionSource();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(_server.Url + "/hubs/sessionManagement", o => o.Cookies = admin.Cookies).Build();
        hub.On("terminateSession", () => terminated.TrySetResult());
        await hub.StartAsync();
        await hub.InvokeAsync("onUserLogin");

        var sessions = (JArray)(await ReadAsync(await admin.GetAsync($"api/sessions/activeSessions/{adminId}")))["Sessions"];
        Assert.Contains(sessions, s => (string)s["ConnectionId"] == hub.ConnectionId);

        // A client that has not signed in cannot have the administrator's sessions told to end.
        await using (var anonymous = new HubConnectionBuilder().WithUrl(_server.Url + "/hubs/sessionManagement").Build())
        {
            await anonymous.StartAsync();
            await Assert.ThrowsAsync<HubException>(() => anonymous.InvokeAsync("NotifySessionTermination", adminId.ToString()));
        }
        Assert.False(terminated.Task.IsCompleted);

        await ReadAsync(await admin.PostAsync("api/sessions/terminateSession", Json(new { userId = adminId, connectionId = hub.ConnectionId })));
        await terminated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        sessions = (JArray)(await ReadAsync(await admin.GetAsync($"api/sessions/activeSessions/{adminId}")))["Sessions"];
        Assert.Empty(sessions);
    }

    [Fact]
    public async Task LdapUserImportAndSignInReportAnUnreachableServer()
    {
        var admin = await _server.SignInAsync();
        var server = new ValvarelServer { Type = ValvarelServerType.LDAPServer, Name = "ldap", Host = "127.0.0.1", Port = TestDatabase.FreePort() };
        using (var db = _server.Database.Context())
        {
            db.ValvarelServers.Add(server);
            await db.SaveChangesAsync();
        }
        var import = new { distinguishedName = "ou=people,dc=example,dc=test", mailAttribute = "mail", valvarelServerId = server.Id };
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync("api/Users/LoadLdapUser", Json(import))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync("api/Users/LoadLdapUser", Json(new { distinguishedName = "dc=x", valvarelServerId = Guid.NewGuid() }))).StatusCode);

        await CreateUserAsync(admin, "ldapuser", new JObject { ["distinguishedName"] = "cn=ldapuser,ou=people,dc=example,dc=test", ["ldapServerId"] = server.Id });
        using var client = _server.Client();
        Assert.Equal(422, (int)(await SignInAsync(client, "cn=ldapuser,ou=people,dc=example,dc=test", "directory-password"))["resultCode"]);

        await ReadAsync(await admin.PutAsync("api/Users/deleteLdapUsers", Json(new { distinguishedName = "ou=people,dc=example,dc=test" })));
        Assert.DoesNotContain(await UserNamesAsync(admin), n => n == "ldapuser");
    }

    [Fact]
    public async Task ApiKeyOpensThePublicApiSchemeUntilItExpires()
    {
        var admin = await _server.SignInAsync();
        await ReadAsync(await admin.PostAsync("api/ApiAccessTokens", Json(new { name = "build", expirationTime = DateTime.UtcNow.AddDays(1) })));
        await ReadAsync(await admin.PostAsync("api/ApiAccessTokens", Json(new { name = "old", expirationTime = DateTime.UtcNow.AddDays(-1) })));
        var keys = await RowsAsync(admin, "api/ApiAccessTokens");

        Assert.Equal(HttpStatusCode.OK, await CallWithKeyAsync((string)keys.Single(k => (string)k["name"] == "build")["token"]));
        Assert.Equal(HttpStatusCode.Unauthorized, await CallWithKeyAsync((string)keys.Single(k => (string)k["name"] == "old")["token"]));

        var id = (string)keys.Single(k => (string)k["name"] == "old")["id"];
        await ReadAsync(await admin.DeleteAsync($"api/ApiAccessTokens/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/ApiAccessTokens/{id}")).StatusCode);
    }

    private async Task<HttpStatusCode> CallWithKeyAsync(string key)
    {
        using var client = _server.Client();
        client.DefaultRequestHeaders.Add("Authorization", "ApiAuth " + key);
        return (await client.GetAsync("api/Authorization/claims")).StatusCode;
    }

    private static async Task<string[]> UserNamesAsync(HttpClient admin) =>
        (await RowsAsync(admin, "api/Users")).Select(u => (string)u["name"]).ToArray();

    /// <summary>
    /// A user made as the console makes one (CreateUser, whose answer's reset link is followed), then
    /// given a password through the reset link that an administrator generates (resetPassword with the link's token).
    /// </summary>
    private static async Task<(Guid, string)> CreateUserAsync(HttpClient admin, string name, JObject fields = null)
    {
        var user = new JObject
        {
            ["name"] = name, ["fullName"] = name, ["role"] = (int)UserRole.User, ["culture"] = "en",
            ["sumOfPageId"] = (long)PageId.Devices, ["writePermissionId"] = (long)PageId.Devices,
            ["isLoginEnable"] = true, ["permittedGroupIds"] = new JArray(), ["password"] = "Initial-Pass-1"
        };
        user.Merge(fields);
        // The reset link that the create answers is valid as given.
        var created = (string)(await ReadAsync(await admin.PostAsync("api/Users/CreateUser", Json(user))))["token"];
        await ReadAsync(await admin.GetAsync(created));
        var id = (await RowsAsync(admin, "api/Users")).Single(u => (string)u["name"] == name)["id"].ToObject<Guid>();

        var link = (string)(await ReadAsync(await admin.PostAsync($"api/Users/generateResetLink?userId={id}", null)))["resetLink"];
        var token = (string)(await ReadAsync(await admin.GetAsync($"api/Users/resetPassword?userId={id}&token={Regex.Match(link, "token=(.+)$").Groups[1].Value}")))["token"];
        const string password = "Chosen-Pass-7";
        await ReadAsync(await admin.PostAsync("api/Users/resetPassword", Json(new { userId = id, token, newPassword = password, confirmPassword = password })));
        return (id, password);
    }
}
