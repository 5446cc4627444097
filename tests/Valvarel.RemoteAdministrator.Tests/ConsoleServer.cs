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
using System.Buffers;
using System.Collections.Concurrent;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Models;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Stubs;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

[CollectionDefinition("console")]
public class ConsoleCollection : ICollectionFixture<ConsoleServer>
{
}

/// <summary>An HttpClient that keeps the server's cookies in Cookies (for a SignalR connection too).</summary>
public class ConsoleClient : HttpClient
{
    public CookieContainer Cookies { get; }

    public ConsoleClient(CookieContainer cookies, string url)
        : base(new HttpClientHandler { CookieContainer = cookies, UseCookies = true })
    {
        Cookies = cookies;
        BaseAddress = new Uri(url);
    }
}

/// <summary>
/// The console server, started once for the "console" collection as ConsoleServerStartTests
/// starts it (the program folder on a fresh database and a free port), the agent service started
/// beside it from the same folder, and the console's first administrator, registered and signed in
/// as the console does. Its mail goes to an SMTP server on 127.0.0.1 (the SmtpServer package)
/// through the mail setting the console stores, in place before the start.
/// </summary>
public class ConsoleServer : IDisposable
{
    public const string AdminName = "admin";
    public const string AdminPassword = "Admin-Pass-1";

    private readonly StringBuilder _output = new();
    private readonly Process _server;
    private readonly Process _agentService;
    private readonly SemaphoreSlim _registration = new(1, 1);
    private readonly VendorCloud _cloud;
    private bool _registered;

    public string Url { get; }
    /// <summary>The program folder that both programs run from.</summary>
    public string Folder { get; }
    /// <summary>An agent's client of the agent service.</summary>
    public AgentClient Agent { get; }
    public TestDatabase Database { get; }
    private readonly CancellationTokenSource _smtpStop = new();
    private readonly MailStore _mail = new();

    /// <summary>What the server has written so far, for failure messages.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// A server whose public API and console take 10000 calls a minute each, since all the tests of
    /// the collection share it; <see cref="RateLimitedConsoleServer"/> keeps appsettings' limits.
    /// </summary>
    public ConsoleServer() : this("10000")
    {
    }

    protected ConsoleServer(string apiRequestLimit)
    {
        Database = new TestDatabase("console_test");
        var smtpPort = TestDatabase.FreePort();
        var smtpServices = new ServiceProvider();
        smtpServices.Add(_mail);
        _ = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, smtpPort))).Build(), smtpServices).StartAsync(_smtpStop.Token);
        using (var db = Database.Context())
        {
            db.Settings.Add(new Setting
            {
                Key = "MailInformation",
                Value = JsonConvert.SerializeObject(new MailInformation
                {
                    MailServer = "127.0.0.1",
                    MailAddress = "console@example.test",
                    MailPassword = StringEncryptor.Encrypt("mail-password", "ENCRYPTION_KEY_PLACEHOLDER"),
                    Port = smtpPort
                })
            });
            db.SaveChanges();
        }
        Folder = ConsoleServerStartTests.ProgramFolder("console-server-");
        Url = $"http://127.0.0.1:{TestDatabase.FreePort()}";
        // The vendor's cloud (licence checks, CSN submissions) is its stand-in on a free port.
        var cloudPort = TestDatabase.FreePort();
        _cloud = VendorCloud.Start(cloudPort);
        var settings = ConsoleServerStartTests.Edit(Folder, "appsettings.json", s =>
        {
            s["ConnectionStrings"]["DefaultConnection"] = Database.Connection;
            s["Valvarel"]["UserAuthentication"]["Audience"] = Url;
            s["Valvarel"]["UpdateUrl"] = $"http://127.0.0.1:{cloudPort}";
            s["Valvarel"]["ApiRequestLimit"] = apiRequestLimit ?? s["Valvarel"]["ApiRequestLimit"];
            s["Valvarel"]["RequestLimit"] = apiRequestLimit ?? s["Valvarel"]["RequestLimit"];
        });
        ConsoleServerStartTests.Edit(Folder, "appsettingsRemote.json", s => s["Valvarel"]["Urls"] = new JArray(Url));
        var agentUrl = $"http://127.0.0.1:{TestDatabase.FreePort()}";
        ConsoleServerStartTests.Edit(Folder, "appsettingsAgent.json", s => s["Valvarel"]["AgentUrls"] = new JArray(agentUrl));

        _server = ConsoleServerStartTests.StartProgram(Folder, _output);

        using var client = new HttpClient { BaseAddress = new Uri(Url) };
        ConsoleServerStartTests.WaitUntilReachable(client, _server, _output).GetAwaiter().GetResult();

        _agentService = ConsoleServerStartTests.StartProgram(Folder, _output, "Valvarel.RemoteAdministrator.AgentService.dll");
        Agent = new AgentClient(agentUrl, (string)settings["Valvarel"]["SecretKey"]);
        ConsoleServerStartTests.WaitUntilReachable(Agent, _agentService, _output, "/api/Reachability/V1/check/agent-service").GetAwaiter().GetResult();
    }

    /// <summary>A client with no credentials, keeping the cookies the server sets.</summary>
    public ConsoleClient Client() => new(new CookieContainer(), Url);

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

    /// <summary>
    /// Signs in as a console user who is no administrator, made in the database with the given role,
    /// pages (read and write) and permitted groups.
    /// </summary>
    public async Task<HttpClient> SignInAsUserAsync(string name, UserRole role, PageId pages, params Guid[] permittedGroupIds)
    {
        await SignInAsync();
        using (var db = Database.Context())
        {
            var user = new User { Id = Guid.NewGuid(), Name = name, Role = role, SumOfPageId = pages, WritePermissionId = pages, IsLoginEnable = true, Culture = "en", LastPasswordChange = DateTime.UtcNow, Password = Security.PasswordHasher.HashPassword(AdminPassword) };
            foreach (var groupId in permittedGroupIds)
                user.PermittedGroups.Add(new PermittedGroup(user.Id, user.Id, groupId));
            db.Users.Add(user);
            await db.SaveChangesAsync();
        }
        var client = Client();
        var answer = await SignInAsync(client, name, AdminPassword);
        Assert.True((int)answer["resultCode"] == 200, answer + "\n" + Output);
        return client;
    }

    /// <summary>A new static group with no devices, made in the database.</summary>
    public Guid NewGroup()
    {
        using var db = Database.Context();
        var group = new Group { Id = Guid.NewGuid(), Name = "group-" + Guid.NewGuid().ToString("N")[..8] };
        db.Groups.Add(group);
        db.SaveChanges();
        return group.Id;
    }

    /// <summary>Posts the console's login body and returns the decrypted answer.</summary>
    public static async Task<JObject> SignInAsync(HttpClient client, string userName, string password)
    {
        var response = await client.PostAsync("api/Authorization", Json(new { userName, password }));
        return (JObject)await ReadAsync(response);
    }

    /// <summary>What read gives once done holds of it, or after 60 seconds its last value.</summary>
    public static async Task<T> WaitFor<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var watch = Stopwatch.StartNew();
        var value = await read();
        while (!done(value) && watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            await Task.Delay(500);
            value = await read();
        }
        return value;
    }

    /// <summary>The rows of a list answer (DataTables paging: pagedRows).</summary>
    public static async Task<JArray> RowsAsync(HttpClient client, string url) => (JArray)(await ReadAsync(await client.GetAsync(url)))["pagedRows"];

    public static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// The body of an answer: the "data" of the sign-in, verification and session answers decrypted as the
    /// console decrypts it (AES-CBC, the console's fixed key), else the JSON as sent.
    /// </summary>
    public static async Task<JToken> ReadAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        var json = string.IsNullOrEmpty(text) ? JValue.CreateNull() : JToken.Parse(text);
        var data = json is JObject o ? o.GetValue("data", StringComparison.OrdinalIgnoreCase) : null;
        if (data?.Type != JTokenType.String)
            return json;
        try
        {
            return JToken.Parse(Decrypt((string)data));
        }
        catch (FormatException)
        {
            return data; // a plain message, as the session answers send
        }
    }

    public static string Decrypt(string data)
    {
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
        aes.IV = aes.Key.Take(16).ToArray();
        var bytes = Convert.FromBase64String(data.Trim());
        return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
    }

    /// <summary>The text of the last mail sent to the address, quoted-printable undone.</summary>
    public string LastMailTo(string address)
    {
        var mail = _mail.Received.LastOrDefault(m => m.To == address).Text;
        Assert.True(mail != null, $"No mail to {address}.\n{Output}");
        return mail.Replace("=\r\n", "").Replace("=3D", "=");
    }

    public void Dispose()
    {
        _smtpStop.Cancel();
        foreach (var program in new[] { _server, _agentService })
        {
            program.Kill(entireProcessTree: true);
            program.WaitForExit();
        }
        Agent.Dispose();
        Directory.Delete(Folder, true);
        Database.Dispose();
        _cloud.Dispose();
    }
}

/// <summary>The mail the SMTP server received: each recipient with the message's raw text.</summary>
public class MailStore : MessageStore
{
    public ConcurrentQueue<(string To, string Text)> Received { get; } = new();

    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var text = Encoding.UTF8.GetString(buffer.ToArray());
        foreach (var to in transaction.To)
            Received.Enqueue(($"{to.User}@{to.Host}", text));
        return Task.FromResult(SmtpResponse.Ok);
    }
}
