using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Valvarel.RemoteAdministrator.Common.Security;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Settings, notifications, licences, certificates, database backups, CSN submissions and managed
/// servers, through the started console server as the console calls them.
/// </summary>
[Collection("console")]
public class AdministrationControllerTests
{
    private readonly ConsoleServer _server;

    public AdministrationControllerTests(ConsoleServer server) => _server = server;

    private static async Task<JToken> Read(HttpClient client, string url) => await ConsoleServer.ReadAsync(await client.GetAsync(url));

    private static async Task<string> Fails(HttpResponseMessage response, HttpStatusCode status)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        return text;
    }

    [Fact]
    public async Task SettingsAreStoredAndReadBack()
    {
        var client = await _server.SignInAsync();

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings/setMailSettings", ConsoleServer.Json(new
        { mailServer = "127.0.0.1", mailAddress = "console@example.test", mailPassword = "mail-pass", ssl = false, port = 2525 })));
        var mail = await Read(client, "api/Settings/getMailSettings");
        Assert.Equal("127.0.0.1", (string)mail["mailServer"]);
        Assert.Equal("", (string)mail["mailPassword"]);
        Assert.Equal("true", await _server.Client().GetStringAsync("api/Settings/getMailServerStatus"));

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings/setProxySettings", ConsoleServer.Json(new
        { host = "127.0.0.1", port = 3128, useProxy = true, username = "proxy", password = "proxy-pass" })));
        var proxy = await Read(client, "api/Settings/getProxySettings");
        Assert.Equal(3128, (int)proxy["port"]);
        Assert.Equal("", (string)proxy["password"]);

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings/setPasswordPolicySettings", ConsoleServer.Json(new
        { minLength = 10, requireUpperCase = true, requireNumber = true, passwordExpiryDays = 90 })));
        Assert.Equal(10, (int)(await Read(client, "api/Settings/getPasswordPolicySettings"))["minLength"]);

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings/setLoginRestrictionSettings", ConsoleServer.Json(new
        { isLoginRestrictionEnable = true, sumOfDayIds = 31, isAllDay = true })));
        Assert.Equal(31, (int)(await Read(client, "api/Settings/getLoginRestrictionSettings"))["sumOfDayIds"]);

        // LogInformation is a key Post does not name: it is stored as given, and the agent service then takes an agent's log file there.
        var logFolder = Path.Combine(_server.Folder, "agent-logs");
        var logInformation = JsonConvert.SerializeObject(new { SaveLog = true, FilePath = logFolder, DayCount = 7 });
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings", ConsoleServer.Json(new[] { new { key = "MaxInactivityDays", value = "45" }, new { key = "LogInformation", value = logInformation } })));
        Assert.Equal("45", (string)(await Read(client, "api/Settings?key=MaxInactivityDays"))["value"]);
        Assert.Equal(45, (int)(await Read(client, "api/Settings"))["maxInactivityDays"]);
        // Each setting of one save is logged, the automatic super agent switch as the change it is.
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings", ConsoleServer.Json(new[] { new { key = "MaxInactivityDays", value = "46" }, new { key = "AutomaticSuperAgent", value = "false" } })));
        using (var db = _server.Database.Context())
        {
            var logged = db.AuditLogs.Where(x => x.AuditLogDomain == Models.AuditLogDomain.Setting).OrderByDescending(x => x.CreationTime).First();
            Assert.Equal((Models.AuditLogActionType.Modify, "false"), (logged.AuditLogActionType, logged.Details));
        }
        var agentId = await _server.Agent.Register("PC-LOG");
        var log = new MultipartFormDataContent { { new StringContent("agent log"), "file", "agent.log" } };
        Assert.Equal("true", await (await _server.Agent.Send(HttpMethod.Post, $"api/Agents/{agentId}/uploadLogFiles", log)).Content.ReadAsStringAsync());
        Assert.Equal("agent log", File.ReadAllText(Path.Combine(logFolder, $"SN-PC-LOG-{agentId}", "agent.log")));

        // The console-wide settings are an administrator's: another user's save leaves them as they are.
        var manager = await _server.SignInAsUserAsync("settings-manager", Models.UserRole.User, Models.PageId.Settings, _server.NewGroup());
        await ConsoleServer.ReadAsync(await manager.PostAsync("api/Settings", ConsoleServer.Json(new[] { new { key = "MaxDeviceRegistrationRight", value = "7" } })));
        using (var db = _server.Database.Context())
            Assert.DoesNotContain(db.Settings, x => x.Key == "MaxDeviceRegistrationRight" && x.Value == "7");

        var restricted = await Read(client, "api/Settings/getRestrictedUsers");
        using (var db = _server.Database.Context())
        {
            Assert.Equal(db.Users.Count(x => x.LoginUserRestriction != null && x.LoginUserRestriction != "" && x.CreatedByUserId != null && !x.IsDeleted), (int)restricted["totalCount"]);
            Assert.Equal(logInformation, db.Settings.Single(x => x.Key == "LogInformation").Value);
        }
    }

    [Fact]
    public async Task IpBlockListBlocksListsAndUnblocks()
    {
        var client = await _server.SignInAsync();
        var block = new { ipAddress = "203.0.113.7", description = "scanner" };

        await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings/setBlockedIpListSettings", ConsoleServer.Json(block)));
        var row = (await ConsoleServer.RowsAsync(client, "api/Settings/getBlockedIpListSettings")).Single(x => (string)x["ipAddress"] == block.ipAddress);
        Assert.Equal("true", await client.GetStringAsync($"api/Settings/{block.ipAddress}/checkBlockedIpAddress"));

        // The same address twice, and the caller's own (local) address, are refused.
        Assert.Equal("4", await Fails(await client.PostAsync("api/Settings/setBlockedIpListSettings", ConsoleServer.Json(block)), HttpStatusCode.BadRequest));
        Assert.Equal("3", await Fails(await client.PostAsync("api/Settings/setBlockedIpListSettings",
            ConsoleServer.Json(new { ipAddress = "127.0.0.1", description = "self" })), HttpStatusCode.BadRequest));

        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Settings/{row["id"]}/removeBlockIpAddress"));
        Assert.DoesNotContain(await ConsoleServer.RowsAsync(client, "api/Settings/getBlockedIpListSettings"), x => (string)x["ipAddress"] == block.ipAddress);
        await Fails(await client.DeleteAsync($"api/Settings/{row["id"]}/removeBlockIpAddress"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task ConnectionTestsReachWhatListensAndRefuseWhatDoesNot()
    {
        var client = await _server.SignInAsync();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        var closed = TestDatabase.FreePort();
        try
        {
            await ConsoleServer.ReadAsync(await client.PostAsync("api/Settings/testProxyConnection", ConsoleServer.Json(new { host = "127.0.0.1", port = open })));
            await Fails(await client.PostAsync("api/Settings/testProxyConnection", ConsoleServer.Json(new { host = "127.0.0.1", port = closed })), HttpStatusCode.BadRequest);
        }
        finally
        {
            listener.Stop();
        }

        Assert.Equal("FailureSendingMail", await Fails(await client.PostAsync("api/Settings/testMailConnection", ConsoleServer.Json(new
        { mailServer = "127.0.0.1", mailAddress = "console@example.test", mailPassword = "x", port = closed })), HttpStatusCode.BadRequest));
        // a console address not yet stored as a remote console is tested as well
        Assert.False((bool)(await ConsoleServer.ReadAsync(await client.PostAsync("api/ValvarelServers/testRemoteAdminConnection",
            ConsoleServer.Json(new { url = $"http://127.0.0.1:{closed}" }))))["isSuceeded"]);
    }

    [Theory]
    [InlineData("api/Settings/setPasswordPolicySettings", "{\"minLength\":7}", HttpStatusCode.BadRequest)]
    [InlineData("api/Settings/createExceptionReports", "{}", HttpStatusCode.NotFound)]
    [InlineData("api/Licenses/checkLicenses", null, HttpStatusCode.BadRequest)]
    public async Task RefusedWhenTheCodeFindsNothingToWorkOn(string url, string body, HttpStatusCode status)
    {
        var client = await _server.SignInAsync();
        var response = body == null
            ? await client.GetAsync(url)
            : await client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
        await Fails(response, status);
    }

    [Fact]
    public async Task NotificationRulesAreCreatedEditedSwitchedAndDeleted()
    {
        var client = await _server.SignInAsync();
        var adminId = (Guid)await Scalar("SELECT \"Id\" FROM \"Users\" WHERE \"Name\" = @value", ConsoleServer.AdminName);

        var rule = new { type = 12, notificationSettingsFlag = 1, mailTo = "soc@example.test", mailSubject = "New device", selectedUsers = new[] { adminId } };
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Notifications", ConsoleServer.Json(rule)));
        Assert.Equal("NotificationTypeAlreadyExist", await Fails(await client.PostAsync("api/Notifications", ConsoleServer.Json(rule)), HttpStatusCode.BadRequest));

        var id = (string)(await ConsoleServer.RowsAsync(client, "api/Notifications")).Single(x => (int)x["type"] == 12)["id"];
        await ConsoleServer.ReadAsync(await client.PutAsync($"api/Notifications/{id}", ConsoleServer.Json(new
        { id, type = 12, notificationSettingsFlag = 1, mailTo = "noc@example.test", selectedUsers = new[] { adminId } })));
        await ConsoleServer.ReadAsync(await client.PutAsync($"api/Notifications/{id}/false/changeNotificationStatus", null));
        Assert.Equal("noc@example.test", (string)(await Read(client, $"api/Notifications/{id}"))["mailTo"]);
        Assert.False((bool)(await ConsoleServer.RowsAsync(client, "api/Notifications")).Single(x => (string)x["id"] == id)["status"]);

        await ConsoleServer.ReadAsync(await client.PutAsync("api/Notifications/setMediaNotification", ConsoleServer.Json(new
        { type = 16, notificationSettingsFlag = 1, mailTo = "media@example.test", selectedUsers = new[] { adminId } })));
        Assert.Equal("media@example.test", (string)(await Read(client, "api/Notifications/getMediaNotification"))["mailTo"]);

        Assert.Empty((JArray)await Read(client, "api/Notifications/getUserNotifications"));
        await Fails(await client.GetAsync($"api/Notifications/{Guid.NewGuid()}/deviceDetailForNotification"), HttpStatusCode.NotFound);
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Notifications/readAllUserNotifications", null));
        Assert.Equal("false", await client.GetStringAsync("api/Notifications/checkSyslogServerExist"));

        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Notifications/{id}"));
        Assert.DoesNotContain(await ConsoleServer.RowsAsync(client, "api/Notifications"), x => (string)x["id"] == id);
    }

    [Fact]
    public async Task LicencesAreCheckedAndNoneIsTaken()
    {
        var client = await _server.SignInAsync();

        // An online key goes to the vendor's licence service (its stand-in refuses every key).
        var online = new MultipartFormDataContent { { new StringContent("ABCD-EFGH-IJKL"), "licenseKey" }, { new StringContent("online"), "licenseName" } };
        Assert.Equal("7", await Fails(await client.PostAsync("api/Licenses/uploadLicense", online), HttpStatusCode.BadRequest));

        // An offline file is decrypted and refused when expired or not for this product.
        foreach (var (expires, appType) in new[] { (DateTime.UtcNow.AddDays(-1), 1 << 8), (DateTime.UtcNow.AddYears(1), 1 << 0) })
        {
            var file = StringEncryptor.Encrypt(JsonConvert.SerializeObject(new
            { LicenseResult = true, LicenseKey = "OFFLINE-KEY", ExpireTime = expires, AppType = appType, TotalLicenseCount = 5 }), "");
            var offline = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(file)), "file", "license.lic" } };
            Assert.Equal("7", await Fails(await client.PostAsync("api/Licenses/uploadLicense", offline), HttpStatusCode.BadRequest));
        }

        Assert.Empty(await ConsoleServer.RowsAsync(client, "api/Licenses/getLicenses"));
        await Fails(await client.DeleteAsync($"api/Licenses/{Guid.NewGuid()}/RemoveLicense"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task CertificatesAreMadeEditedActivatedRevokedDownloadedAndDeleted()
    {
        var client = await _server.SignInAsync();
        var now = DateTime.UtcNow;
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Certificates", ConsoleServer.Json(new
        { host = "console.example.test", subject = "CN=console.example.test", description = "console", validFrom = now, validTo = now.AddYears(1) })));

        var id = (string)(await ConsoleServer.RowsAsync(client, "api/Certificates")).Single(x => (string)x["host"] == "console.example.test")["id"];
        await ConsoleServer.ReadAsync(await client.PutAsync($"api/Certificates/{id}/edit", ConsoleServer.Json(new { description = "edited" })));
        await ConsoleServer.ReadAsync(await client.GetAsync($"api/Certificates/{id}/active"));
        var row = (await ConsoleServer.RowsAsync(client, "api/Certificates")).Single(x => (string)x["id"] == id);
        Assert.Equal("edited", (string)row["description"]);
        Assert.True((bool)row["isActive"]);

        var pfx = await client.GetAsync($"api/Certificates/{id}/download");
        Assert.True(pfx.IsSuccessStatusCode, await pfx.Content.ReadAsStringAsync());
        var bytes = await pfx.Content.ReadAsByteArrayAsync();

        // The downloaded file uploads back as a certificate; a file that is none is refused.
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Certificates/upload",
            new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "console.pfx" } }));
        Assert.Contains(await ConsoleServer.RowsAsync(client, "api/Certificates"), x => (string)x["description"] == "console.pfx");
        await Fails(await client.PostAsync("api/Certificates/upload",
            new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("none")), "file", "none.pfx" } }), HttpStatusCode.BadRequest);

        await ConsoleServer.ReadAsync(await client.GetAsync($"api/Certificates/{id}/revoke"));
        Assert.False((bool)(await ConsoleServer.RowsAsync(client, "api/Certificates")).Single(x => (string)x["id"] == id)["isActive"]);
        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Certificates/{id}"));
        Assert.Empty((await ConsoleServer.RowsAsync(client, "api/Certificates")).Where(x => (string)x["id"] == id));
    }

    [Fact]
    public async Task DatabaseBackupsRunTheirErrorPathOnPostgreSql()
    {
        var client = await _server.SignInAsync();

        // BACKUP DATABASE is SQL Server's: here the backup task ends failed and has no file.
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Databases/Backup", null));
        var task = await ServerTask(5);
        Assert.Equal(4, task.status);
        await Fails(await client.GetAsync($"api/Databases/{task.id}/downloadBackup"), HttpStatusCode.NotFound);
        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Databases/{task.id}/RemoveBackup"));

        // A system backup (files and settings, zipped) runs here.
        await ConsoleServer.ReadAsync(await client.PostAsync("api/Databases/SystemBackup", null));
        var system = await ServerTask(9);
        Assert.Equal(3, system.status);
        var zip = await client.GetAsync($"api/Databases/{system.id}/DownloadSystemBackup");
        Assert.True(zip.IsSuccessStatusCode, await zip.Content.ReadAsStringAsync());
        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Databases/{system.id}/RemoveSystemBackup"));
        Assert.False(File.Exists(Path.Combine(_server.Folder, "wwwroot", "SystemBackup", $"{system.id}.zip")));
        await Fails(await client.GetAsync($"api/Databases/{system.id}/DownloadSystemBackup"), HttpStatusCode.NotFound);

        var upload = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("backup")), "file", "valvarel.bak" } };
        var fileId = (string)await ConsoleServer.ReadAsync(await client.PostAsync("api/Databases/Upload", upload));
        await ConsoleServer.ReadAsync(await client.PostAsync($"api/Databases/Restore/{fileId}", null));
        await Fails(await client.PostAsync($"api/Databases/Restore/{Guid.NewGuid()}", null), HttpStatusCode.BadRequest);
    }

    /// <summary>The newest server task of a type (the task list is another controller's).</summary>
    private async Task<(Guid id, int status)> ServerTask(int type)
    {
        var id = (Guid)await Scalar("SELECT \"Id\" FROM \"ServerTasks\" WHERE \"Type\" = @value ORDER BY \"CreationTime\" DESC LIMIT 1", type);
        return (id, (int)await Scalar("SELECT \"Status\" FROM \"ServerTasks\" WHERE \"Id\" = @value", id));
    }

    private async Task<object> Scalar(string sql, object value)
    {
        await using var connection = new NpgsqlConnection(_server.Database.Connection);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("value", value);
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task CsnSubmissionsGoToTheCloudAndAreListedAndDeleted()
    {
        var client = await _server.SignInAsync();
        var form = new MultipartFormDataContent
        {
            { new StringContent("SuspiciousSite"), "analysisItemType" },
            { new StringContent("Forgery"), "suspiciousWebSiteType" },
            { new StringContent("http://phish.example.test/"), "siteAddress" },
            { new StringContent("soc@example.test"), "email" }
        };
        Assert.Equal("true", await (await client.PostAsync("api/Csn/upload", form)).Content.ReadAsStringAsync());

        var id = (string)(await ConsoleServer.RowsAsync(client, "api/Csn")).Single(x => (string)x["siteAddress"] == "http://phish.example.test/")["id"];
        Assert.Equal("soc@example.test", (string)(await Read(client, $"api/Csn/{id}"))["email"]);
        // A user who manages a group sees and deletes only its own submissions.
        var manager = await _server.SignInAsUserAsync("csn-manager", Models.UserRole.User, Models.PageId.Csn, _server.NewGroup());
        Assert.Equal(HttpStatusCode.NoContent, (await manager.GetAsync($"api/Csn/{id}")).StatusCode);
        await Fails(await manager.DeleteAsync($"api/Csn/{id}"), HttpStatusCode.BadRequest);
        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Csn/{id}"));
        await Fails(await client.DeleteAsync($"api/Csn/{id}"), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task ManagedServersAreCreatedEditedTestedAndDeleted()
    {
        var client = await _server.SignInAsync();
        await ConsoleServer.ReadAsync(await client.PostAsync("api/ValvarelServers", ConsoleServer.Json(new
        { name = "update-1", description = "first", type = 2, host = $"http://127.0.0.1:{TestDatabase.FreePort()}" })));

        var row = (await ConsoleServer.RowsAsync(client, "api/ValvarelServers/2/datatable")).Single(x => (string)x["name"] == "update-1");
        var id = (string)row["id"];
        await ConsoleServer.ReadAsync(await client.PutAsync($"api/ValvarelServers/{id}", ConsoleServer.Json(new
        { id, name = "update-1", description = "edited", type = 2, host = (string)row["host"] })));
        Assert.Equal("edited", (string)(await Read(client, $"api/ValvarelServers/{id}"))["description"]);
        Assert.Contains((JArray)await Read(client, "api/ValvarelServers/update"), x => (string)x["id"] == id);

        // Nothing answers at the server's host: the test reports it, as the console shows it.
        var test = await ConsoleServer.ReadAsync(await client.PostAsync("api/ValvarelServers/checkUpdateServerConnection", ConsoleServer.Json(new { type = 2, host = (string)row["host"] })));
        Assert.False((bool)test["isSuceeded"]);
        Assert.False((bool)(await Read(client, $"api/ValvarelServers/{id}/checkLdapServerSynced")));
        Assert.False(string.IsNullOrEmpty(await _server.Client().GetStringAsync("api/ValvarelServers/getAgentUrl")));

        // A directory server's stored password does not reach its list.
        await ConsoleServer.ReadAsync(await client.PostAsync("api/ValvarelServers", ConsoleServer.Json(new
        { name = "ldap-listed", type = 3, host = "127.0.0.1", userName = "cn=admin", password = "server-secret" })));
        var ldapRow = (await ConsoleServer.RowsAsync(client, "api/ValvarelServers/3/datatable")).Single(x => (string)x["name"] == "ldap-listed");
        Assert.True(string.IsNullOrEmpty((string)ldapRow["password"]));

        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/ValvarelServers/{id}"));
        Assert.Empty((await ConsoleServer.RowsAsync(client, "api/ValvarelServers/2/datatable")).Where(x => (string)x["id"] == id));
    }
}
