using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Stubs;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

[CollectionDefinition("console")]
public class ConsoleCollection : ICollectionFixture<ConsoleServer>
{
}

/// <summary>
/// The console server, started once for the "console" collection as ConsoleServerStartTests
/// starts it (a copy of its build output on a fresh database and a free port), and its first
/// administrator, registered and signed in as the console does.
/// </summary>
public class ConsoleServer : IDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin-Pass-1";

    private readonly StringBuilder _output = new();
    private readonly Process _server;
    private readonly string _folder;
    private readonly SemaphoreSlim _registration = new(1, 1);
    private readonly VendorCloud _cloud;
    private bool _registered;

    public string Url { get; }
    public TestDatabase Database { get; }

    /// <summary>What the server has written so far, for failure messages.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public ConsoleServer()
    {
        Database = new TestDatabase("console_test");
        _folder = Directory.CreateTempSubdirectory("console-server-").FullName;
        ConsoleServerStartTests.CopyFolder(ConsoleServerStartTests.BuildOutput(), _folder);
        Url = $"http://127.0.0.1:{TestDatabase.FreePort()}";
        // The vendor's cloud (licence checks, CSN submissions) is its stand-in on a free port.
        var cloudPort = TestDatabase.FreePort();
        _cloud = VendorCloud.Start(cloudPort);
        ConsoleServerStartTests.Edit(_folder, "appsettings.json", s =>
        {
            s["ConnectionStrings"]["DefaultConnection"] = Database.Connection;
            s["Valvarel"]["UserAuthentication"]["Audience"] = Url;
            s["Valvarel"]["UpdateUrl"] = $"http://127.0.0.1:{cloudPort}";
        });
        ConsoleServerStartTests.Edit(_folder, "appsettingsRemote.json", s => s["Valvarel"]["Urls"] = new JArray(Url));

        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(_folder, "Valvarel.RemoteAdministrator.dll")}\"")
        {
            WorkingDirectory = Path.GetTempPath(),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        _server.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _server.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        using var client = new HttpClient { BaseAddress = new Uri(Url) };
        ConsoleServerStartTests.WaitUntilReachable(client, _server, _output).GetAwaiter().GetResult();
    }

    /// <summary>A client with no credentials, keeping the cookies the server sets.</summary>
    public HttpClient Client() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true })
    {
        BaseAddress = new Uri(Url)
    };

    /// <summary>
    /// Registers the first administrator once (api/Users/registerForFirstTime) and signs in as
    /// it (api/Authorization); the client then sends the access_token cookie, as the console does.
    /// </summary>
    public async Task<HttpClient> SignInAsync()
    {
        await _registration.WaitAsync();
        try
        {
            if (!_registered)
            {
                using var anonymous = Client();
                var response = await anonymous.PostAsync("api/Users/registerForFirstTime", Json(new
                {
                    id = Guid.NewGuid(),
                    name = AdminName,
                    fullName = "Console Administrator",
                    email = "admin@example.test",
                    password = AdminPassword,
                    culture = "en",
                    audience = Url,
                    agentUrl = Url,
                    urls = Url
                }));
                Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}\n{Output}");
                _registered = true;
            }
        }
        finally
        {
            _registration.Release();
        }

        var client = Client();
        var answer = await SignInAsync(client, AdminName, AdminPassword);
        Assert.True((int)answer["resultCode"] == 200, answer + "\n" + Output);
        return client;
    }

    /// <summary>Posts the console's login body and returns the decrypted answer.</summary>
    public static async Task<JObject> SignInAsync(HttpClient client, string userName, string password)
    {
        var response = await client.PostAsync("api/Authorization", Json(new { userName, password }));
        return (JObject)await ReadAsync(response);
    }

    public static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// The body of an answer: the "data" of the sign-in and verification answers decrypted as the
    /// console decrypts it (AES-CBC, the console's fixed key), else the JSON as sent.
    /// </summary>
    public static async Task<JToken> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        var json = string.IsNullOrEmpty(text) ? JValue.CreateNull() : JToken.Parse(text);
        var data = json is JObject o ? o.GetValue("data", StringComparison.OrdinalIgnoreCase) : null;
        return data?.Type == JTokenType.String ? JToken.Parse(Decrypt((string)data)) : json;
    }

    public static string Decrypt(string data)
    {
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
        aes.IV = aes.Key.Take(16).ToArray();
        var bytes = Convert.FromBase64String(data.Trim());
        return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
    }

    public void Dispose()
    {
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        Directory.Delete(_folder, true);
        Database.Dispose();
        _cloud.Dispose();
    }
}
