using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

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
        var again = await anonymous.PostAsync("api/Users/registerForFirstTime", ConsoleServer.Json(new { name = "second", password = "x" }));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        var claims = (JArray)await ConsoleServer.ReadAsync(await client.GetAsync("api/Authorization/claims"));
        Assert.Contains(claims, c => (string)c["value"] == ConsoleServer.AdminName);
    }
}
