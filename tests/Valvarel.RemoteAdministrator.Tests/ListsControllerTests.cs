using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// File and URL whitelists, external media (Usbs, ExternalBlacklist) and the IoC list, through the started
/// console server as the console calls them; every change is read back through the list's own endpoints.
/// </summary>
[Collection("console")]
public class ListsControllerTests
{
    private readonly ConsoleServer _server;

    public ListsControllerTests(ConsoleServer server) => _server = server;

    private static StringContent Json(object body) => ConsoleServer.Json(body);

    private static async Task<JToken> Read(Task<HttpResponseMessage> request) => await ConsoleServer.ReadAsync(await request);

    private static string Hex(int length) => string.Concat(Enumerable.Range(0, length).Select(_ => "0123456789abcdef"[Random.Shared.Next(16)]));

    /// <summary>A group, a device in it with an agent, and a quarantined file and a URL found on it.</summary>
    private (Guid Group, Guid Device, FileScanLogEntry File, Guid UrlLog, string Url) Seed()
    {
        using var db = _server.Database.Context();
        var group = new Group { Id = Guid.NewGuid(), Name = "lists-" + Hex(6) };
        var device = new Device { Id = Guid.NewGuid(), Name = "pc-" + Hex(6), GroupId = group.Id, LastSeenTime = DateTime.UtcNow };
        var agent = new Agent { Id = Guid.NewGuid(), DeviceId = device.Id, LastSeenTime = DateTime.UtcNow };
        var url = $"https://{Hex(8)}.example/path";
        var fileThreat = new Threat { Id = Guid.NewGuid(), Name = "Lists.File", ThreatType = ThreatType.File };
        var urlThreat = new Threat { Id = Guid.NewGuid(), Name = url, ThreatType = ThreatType.Url };
        var file = new FileScanLogEntry
        {
            Id = Guid.NewGuid(), AgentId = agent.Id, ThreatId = fileThreat.Id, DetectedAt = DateTime.UtcNow, Location = "c:\\q.exe",
            Fingerprint = Hex(32), Size = 4096, Action = ScanAction.Quarantine, UniqueId = Guid.NewGuid()
        };
        var urlLog = new UrlScanLogEntry { Id = Guid.NewGuid(), AgentId = agent.Id, ThreatId = urlThreat.Id, DetectedAt = DateTime.UtcNow };
        db.AddRange(group, device, agent, fileThreat, urlThreat, file, urlLog);
        db.SaveChanges();
        return (group.Id, device.Id, file, urlLog.Id, url);
    }

    [Fact]
    public async Task FileWhitelist()
    {
        var client = await _server.SignInAsync();
        var seed = Seed();
        const string list = "api/files/whitelist?isDialog=false&start=0&length=500";
        var (added, forced, edited) = (Hex(32), Hex(32), Hex(32));

        // add, force-add, list, get, device and group selection
        await Read(client.PostAsync("api/files/whitelist", Json(new { fingerprint = added, size = 10, description = "added", selectedDevices = new[] { seed.Device } })));
        await Read(client.PostAsync("api/files/whitelist/force", Json(new { fingerprint = forced, size = 20, description = "forced" })));
        var rows = await ConsoleServer.RowsAsync(client, list);
        var id = (string)rows.Single(r => (string)r["fingerprint"] == added)["id"];
        Assert.Contains(rows, r => (string)r["fingerprint"] == forced);
        Assert.Equal(added, (string)(await Read(client.GetAsync($"api/files/whitelist/{id}")))["fingerprint"]);
        Assert.Equal(seed.Device.ToString(), (string)(await Read(client.GetAsync($"api/files/whitelist/getSelectedDevices/{id}"))).Single());

        // edit: the body replaces fingerprint, size and the device/group assignment
        await Read(client.PutAsync($"api/files/whitelist/{id}", Json(new { fingerprint = edited, size = 11, description = "edited", selectedGroups = new[] { seed.Group } })));
        Assert.Equal(edited, (string)(await Read(client.GetAsync($"api/files/whitelist/{id}")))["fingerprint"]);
        Assert.Equal(seed.Group.ToString(), (string)(await Read(client.GetAsync($"api/files/whitelist/getSelectedGroups/{id}"))).Single());
        Assert.Empty(await Read(client.GetAsync($"api/files/whitelist/getSelectedDevices/{id}")));

        // a user who manages another group may not release the file from quarantine on this device
        var mine = Seed();
        var manager = await _server.SignInAsUserAsync("fw-" + Hex(6), UserRole.User, PageId.FileWhitelist, mine.Group);
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.PostAsync("api/files/whitelist/addWhiteListOnDevice", Json(new { id = seed.File.Id, selectedDevices = new[] { seed.Device }, isOutOfQuarantine = true }))).StatusCode);
        using (var db = _server.Database.Context())
            Assert.Equal(ScanAction.Quarantine, db.FileScanLogEntries.Single(x => x.Id == seed.File.Id).Action);

        // the dialog shows the manager its entry of a file that is listed first on a group it does not
        // manage; a partner's view of an entry with no user is read as well
        var (duplicate, alone) = (Hex(32), Hex(32));
        using (var db = _server.Database.Context())
        {
            db.FileWhitelist.Add(new FileWhitelistEntry { Id = Guid.Parse("00000000-0000-0000-0000-" + Hex(12)), Fingerprint = duplicate, Size = 30, ListedGroups = [new GroupBlackAndWhiteEntry { GroupId = seed.Group }] });
            db.FileWhitelist.Add(new FileWhitelistEntry { Id = Guid.Parse("ffffffff-0000-0000-0000-" + Hex(12)), Fingerprint = duplicate, Size = 30, ListedGroups = [new GroupBlackAndWhiteEntry { GroupId = mine.Group }] });
            db.FileWhitelist.Add(new FileWhitelistEntry { Id = Guid.NewGuid(), Fingerprint = alone, Size = 31, ListedGroups = [new GroupBlackAndWhiteEntry { GroupId = mine.Group }] });
            db.SaveChanges();
        }
        const string dialog = "api/files/whitelist?isDialog=true&isJustAddedItems=false&start=0&length=500";
        Assert.StartsWith("ffffffff", (string)(await ConsoleServer.RowsAsync(manager, dialog)).Single(r => (string)r["fingerprint"] == duplicate)["id"]);
        var partnerName = "fw-partner-" + Hex(6);
        await _server.SignInAsUserAsync(partnerName, UserRole.Partner, PageId.FileWhitelist, mine.Group);
        var partnerGroup = Guid.NewGuid();
        using (var db = _server.Database.Context())
        {
            var partnerId = db.Users.Single(x => x.Name == partnerName).Id;
            db.Groups.Add(new Group { Id = partnerGroup, Name = partnerName, UserId = partnerId });
            db.PermittedUsers.Add(new PermittedUsers { Id = Guid.NewGuid(), UserId = partnerId, PermittedUserId = partnerId });
            db.SaveChanges();
        }
        Assert.Contains(await ConsoleServer.RowsAsync(client, dialog + "&globalPartnerId=" + partnerGroup), r => (string)r["fingerprint"] == alone);

        // add from a scan log on one device, then on all devices out of quarantine
        await Read(client.PostAsync("api/files/whitelist/addWhiteListOnDevice", Json(new { id = seed.File.Id, selectedDevices = new[] { seed.Device } })));
        var fromLog = (await ConsoleServer.RowsAsync(client, list)).Single(r => (string)r["fingerprint"] == seed.File.Fingerprint);
        Assert.Equal(1, (int)fromLog["assignedDevices"]);
        await Read(client.PostAsync("api/files/whitelist/addWhiteListOnAllDevices", Json(new { id = seed.File.Id, selectedDevices = new[] { seed.Device }, isOutOfQuarantine = true })));
        Assert.Equal(0, (int)(await ConsoleServer.RowsAsync(client, list)).Single(r => (string)r["fingerprint"] == seed.File.Fingerprint)["assignedDevices"]);
        using (var db = _server.Database.Context())
        {
            Assert.Equal(ScanAction.Delete, db.FileScanLogEntries.Single(x => x.Id == seed.File.Id).Action);
            Assert.True(db.AgentTasks.Any(x => x.Type == AgentTaskType.Quarantine && x.Subtasks.Any(s => s.Agent.DeviceId == seed.Device)));
        }

        // export of two selected entries, download, import
        var fileName = (string)(await Read(client.PostAsync($"api/files/whitelist/downloadAll?selectedValues={id}&selectedValues={fromLog["id"]}", null)))["text"];
        var exported = await client.GetStringAsync($"api/files/whitelist/download/{fileName}");
        Assert.Contains(edited, exported);
        Assert.Contains(seed.File.Fingerprint, exported);
        var imported = Hex(32);
        await Read(client.PostAsync("api/files/whitelist/import", Json(new
        {
            fileName = "files.txt",
            fileText = JsonConvert.SerializeObject(new[] { new { Description = "imported", Fingerprint = imported, Size = 5 } })
        })));
        Assert.Contains(await ConsoleServer.RowsAsync(client, list), r => (string)r["fingerprint"] == imported);

        // delete one, then all
        await Read(client.DeleteAsync($"api/files/whitelist/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/files/whitelist/{id}")).StatusCode);
        await Read(client.DeleteAsync("api/files/whitelist/deleteAll/false"));
        Assert.Empty(await ConsoleServer.RowsAsync(client, list));
    }

    [Fact]
    public async Task UrlWhitelist()
    {
        var client = await _server.SignInAsync();
        var seed = Seed();
        const string list = "api/urls/whitelist?isDialog=false&start=0&length=500";
        var (added, forced, edited) = ($"https://{Hex(8)}.example", $"https://{Hex(8)}.example", $"https://{Hex(8)}.example");

        await Read(client.PostAsync("api/urls/whitelist", Json(new { url = added, description = "added", selectedDevices = new[] { seed.Device } })));
        await Read(client.PostAsync("api/urls/whitelist/force", Json(new { url = forced })));
        var rows = await ConsoleServer.RowsAsync(client, list);
        var id = (string)rows.Single(r => (string)r["url"] == added)["id"];
        Assert.Contains(rows, r => (string)r["url"] == forced);
        Assert.Equal(added, (string)(await Read(client.GetAsync($"api/urls/whitelist/{id}")))["url"]);
        Assert.Equal(seed.Device.ToString(), (string)(await Read(client.GetAsync($"api/urls/whitelist/getSelectedDevices/{id}"))).Single());

        // edit is a form post, as the console sends it
        await Read(client.PutAsync($"api/urls/whitelist/{id}", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Url"] = edited, ["Description"] = "edited", ["SelectedGroups"] = seed.Group.ToString()
        })));
        Assert.Equal(edited, (string)(await Read(client.GetAsync($"api/urls/whitelist/{id}")))["url"]);
        Assert.Equal(seed.Group.ToString(), (string)(await Read(client.GetAsync($"api/urls/whitelist/getSelectedGroups/{id}"))).Single());

        // add from a scan log, on one device and on all devices
        await Read(client.PostAsync("api/urls/whitelist/addWhiteListOnDevice", Json(new { id = seed.UrlLog, selectedDevices = new[] { seed.Device } })));
        Assert.Equal(1, (int)(await ConsoleServer.RowsAsync(client, list)).Single(r => (string)r["url"] == seed.Url)["assignedDevices"]);
        await Read(client.PostAsync("api/urls/whitelist/addWhiteListOnAllDevices", Json(new { id = seed.UrlLog, selectedDevices = new[] { seed.Device } })));
        Assert.Equal(0, (int)(await ConsoleServer.RowsAsync(client, list)).Single(r => (string)r["url"] == seed.Url)["assignedDevices"]);

        // export, download, import (CSV)
        var fileName = (string)(await Read(client.PostAsync($"api/urls/whitelist/export/{id}", null)))["jsonFile"];
        Assert.Contains(edited, await client.GetStringAsync($"api/urls/whitelist/download/{fileName}"));
        var imported = $"https://{Hex(8)}.example/a b";
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/urls/whitelist/import",
            Json(new { fileName = "urls.csv", fileText = $"Url;Description\n{imported};Tom & Jerry" }))).StatusCode);
        var importedRow = (await ConsoleServer.RowsAsync(client, list)).Single(r => ((string)r["url"]).StartsWith(imported[..20]));
        Assert.Equal(imported.Replace(" ", "%20"), (string)importedRow["url"]);
        Assert.Equal("Tom &amp; Jerry", (string)importedRow["description"]);

        await Read(client.DeleteAsync($"api/urls/whitelist/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/urls/whitelist/{id}")).StatusCode);
        await Read(client.DeleteAsync("api/urls/whitelist/deleteAll/false"));
        Assert.Empty(await ConsoleServer.RowsAsync(client, list));
    }

    private static readonly object AllDay = new { isAuthorizationPeriodEnable = false, isAllDay = true, startHour = 0, endHour = 23 };

    [Fact]
    public async Task ExternalMedia()
    {
        var client = await _server.SignInAsync();
        var seed = Seed();

        // whitelist: add, list, get, edit, export, download, import, delete
        var serial = "SN-" + Hex(8);
        await Read(client.PostAsync("api/usbs", Json(new { description = "stick", controlType = 1, serialNumber = serial, isAllDay = true, startHour = 0, endHour = 23 })));
        const string whitelist = "api/usbs?isDialog=false&isJustAddedItems=false&start=0&length=500";
        var id = (string)(await ConsoleServer.RowsAsync(client, whitelist)).Single(r => (string)r["serialNumber"] == serial)["id"];
        Assert.Equal("stick", (string)(await Read(client.GetAsync($"api/usbs/{id}")))["description"]);
        await Read(client.PutAsync($"api/usbs/{id}", Json(new { id, description = "renamed", controlType = 1, serialNumber = serial, isAllDay = true, startHour = 0, endHour = 23 })));
        Assert.Equal("renamed", (string)(await Read(client.GetAsync($"api/usbs/{id}")))["description"]);
        var fileName = (string)(await Read(client.PostAsync("api/usbs/export", Json(new[] { id }))))["filename"];
        Assert.Contains(serial, await client.GetStringAsync($"api/usbs/download/{fileName}"));
        var importedSerial = "SN-" + Hex(8);
        await Read(client.PostAsync("api/usbs/import", Json(new
        {
            fileName = "media.txt",
            authPeriod = AllDay,
            fileText = JsonConvert.SerializeObject(new[] { new { Description = "imported", ControlType = 1, SerialNumber = importedSerial, IsAllDay = true } })
        })));
        Assert.Contains(await ConsoleServer.RowsAsync(client, whitelist), r => (string)r["serialNumber"] == importedSerial);
        await Read(client.DeleteAsync($"api/usbs/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/usbs/{id}")).StatusCode);

        // blacklist: add, list, get, edit, export, download, import, delete
        await Read(client.PostAsync("api/usbs/blacklist", Json(new { description = "bad", controlType = 2, vendor = "V" + Hex(4), model = "M1" })));
        const string blacklist = "api/usbs/blacklist?isDialog=false&isJustAddedItems=false&start=0&length=500";
        var black = (await ConsoleServer.RowsAsync(client, blacklist)).Single(r => (string)r["description"] == "bad");
        var blackId = (string)black["id"];
        Assert.Equal("M1", (string)(await Read(client.GetAsync($"api/usbs/blacklist/{blackId}")))["model"]);
        await Read(client.PutAsync($"api/usbs/blacklist/{blackId}", Json(new { id = blackId, description = "bad", controlType = 2, vendor = (string)black["vendor"], model = "M2" })));
        Assert.Equal("M2", (string)(await Read(client.GetAsync($"api/usbs/blacklist/{blackId}")))["model"]);
        fileName = (string)(await Read(client.PostAsync("api/usbs/blacklist/export", Json(new[] { blackId }))))["fileName"];
        Assert.Contains("M2", await client.GetStringAsync($"api/usbs/blacklist/download/{fileName}"));
        var importedVendor = "V" + Hex(4);
        await Read(client.PostAsync("api/usbs/blacklist/import", Json(new
        {
            fileName = "black.txt",
            authPeriod = AllDay,
            fileText = JsonConvert.SerializeObject(new[] { new { Description = "imported", ControlType = 2, Vendor = importedVendor, Model = "M3" } })
        })));
        Assert.Contains(await ConsoleServer.RowsAsync(client, blacklist), r => (string)r["vendor"] == importedVendor);
        // a user who sees only its own entries can neither edit nor delete the administrator's
        var user = await _server.SignInAsUserAsync("usb-" + Hex(6), UserRole.User, PageId.ExternalMediaBlackList);
        Assert.Equal(HttpStatusCode.NotFound, (await user.PutAsync($"api/usbs/blacklist/{blackId}", Json(new { id = blackId, description = "bad", controlType = 2, vendor = (string)black["vendor"], model = "M9" }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await user.DeleteAsync($"api/usbs/blacklist/{blackId}")).StatusCode);
        await Read(client.DeleteAsync($"api/usbs/blacklist/{blackId}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/usbs/blacklist/{blackId}")).StatusCode);

        // MIME types and media types: add, list, edit, delete
        var mime = "application/x-" + Hex(6);
        await Read(client.PostAsync("api/usbs/newMimeTypes", Json(new { mimeType = mime })));
        var mimeId = (string)(await ConsoleServer.RowsAsync(client, "api/usbs/getMimeTypes?start=0&length=500")).Single(r => (string)r["mimeType"] == mime)["id"];
        // A policy's device control rule that names the MIME type follows its rename.
        var policy = new Policy { Name = "mime-policy-" + Hex(6), PolicyProperties = new List<PolicyProperty> { new() { Name = "EnableDeviceControl", Type = "System.String", Value = JsonConvert.SerializeObject(new { mimeTypes = new[] { new { types = new[] { mime } } } }) } } };
        using (var db = _server.Database.Context())
        {
            db.Policies.Add(policy);
            await db.SaveChangesAsync();
        }
        await Read(client.PutAsync($"api/usbs/{mimeId}/updateMimeType", Json(new { id = mimeId, mimeType = mime + "-2" })));
        Assert.Contains(await ConsoleServer.RowsAsync(client, "api/usbs/getMimeTypes?start=0&length=500"), r => (string)r["mimeType"] == mime + "-2");
        using (var db = _server.Database.Context())
            Assert.Contains(mime + "-2", db.PolicyProperties.Single(x => x.PolicyId == policy.Id).Value);
        await Read(client.DeleteAsync($"api/usbs/{mimeId}/deleteMimeType"));
        Assert.DoesNotContain(await ConsoleServer.RowsAsync(client, "api/usbs/getMimeTypes?start=0&length=500"), r => (string)r["id"] == mimeId);

        var media = "Media-" + Hex(6);
        await Read(client.PostAsync("api/usbs/newMediaType", Json(new { classId = "{" + Guid.NewGuid() + "}", mediaName = media })));
        var mediaId = (string)(await ConsoleServer.RowsAsync(client, "api/usbs/getMediaTypes?start=0&length=500")).Single(r => (string)r["mediaName"] == media)["id"];
        await Read(client.PutAsync($"api/usbs/{mediaId}/updateMediaType", Json(new { id = mediaId, classId = "{" + Guid.NewGuid() + "}", mediaName = media + "-2" })));
        Assert.Equal(media + "-2", (string)(await Read(client.GetAsync($"api/usbs/{mediaId}/getMediaType")))["mediaName"]);
        await Read(client.DeleteAsync($"api/usbs/{mediaId}/deleteMediaType"));

        // media permissions and media logs, as agents report them
        var permissionId = Guid.NewGuid();
        using (var db = _server.Database.Context())
        {
            db.ExternalMediaPermissions.Add(new ExternalMediaPermission { Id = permissionId, DeviceId = seed.Device, DriveSerialNumber = "D1", AddedDate = DateTime.UtcNow, CreationTime = DateTime.UtcNow });
            db.ExternalMediaLogs.Add(new ExternalMediaLog { Id = Guid.NewGuid(), DeviceId = seed.Device, DriveSerialNumber = "D1", AddedDate = DateTime.UtcNow, CreationTime = DateTime.UtcNow });
            db.SaveChanges();
        }
        await Read(client.PutAsync($"api/usbs/{permissionId}/updateMediaPermission", Json(new { status = MediaStatusType.ReadWrite, adminMessage = "ok", authorizationPeriod = 2 })));
        var permission = (await ConsoleServer.RowsAsync(client, "api/usbs/getPermissions?start=0&length=500")).Single(r => (string)r["id"] == permissionId.ToString());
        Assert.Equal("ok", (string)permission["adminMessage"]);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("api/usbs/getPermissions?start=0&length=500")).StatusCode);
        Assert.Contains(await ConsoleServer.RowsAsync(client, "api/usbs/getLogs?start=0&length=500"), r => (string)r["driveSerialNumber"] == "D1");

        // the USB finder is served without sign-in; this server holds no finder build
        using var anonymous = _server.Client();
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("api/usbs/lansaraDeviceFinder/Windows/64")).StatusCode);
    }

    [Fact]
    public async Task IoCList()
    {
        var client = await _server.SignInAsync();
        var seed = Seed();
        const string list = "api/ioc/iocList?isDialog=false&start=0&length=500";
        var (added, edited) = (Hex(64), Hex(64));

        // add (a form post), list, get, device selection
        await Read(client.PostAsync("api/ioc/create", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["IoCType"] = ((int)IoCType.Sha256).ToString(), ["Fingerprint"] = added, ["Size"] = "100", ["Description"] = "ioc",
            ["SelectedDevices"] = seed.Device.ToString()
        })));
        var id = (string)(await ConsoleServer.RowsAsync(client, list)).Single(r => (string)r["fingerprint"] == added)["id"];
        Assert.Equal(added, (string)(await Read(client.GetAsync($"api/ioc/{id}")))["fingerprint"]);
        Assert.Equal(seed.Device.ToString(), (string)(await Read(client.GetAsync($"api/ioc/getSelectedDevices/{id}"))).Single());

        // check: whether the file is already whitelisted
        Assert.False((bool)await Read(client.PostAsync("api/ioc/check", Json(new { ioCType = IoCType.Sha256, fingerprint = added, size = 100 }))));
        await Read(client.PostAsync("api/files/whitelist/force", Json(new { fingerprint = added, size = 100 })));
        Assert.True((bool)await Read(client.PostAsync("api/ioc/check", Json(new { ioCType = IoCType.Sha256, fingerprint = added, size = 100 }))));

        // edit
        await Read(client.PutAsync($"api/ioc/{id}", Json(new { ioCType = IoCType.Sha256, fingerprint = edited, size = 101, selectedGroups = new[] { seed.Group } })));
        Assert.Equal(edited, (string)(await Read(client.GetAsync($"api/ioc/{id}")))["fingerprint"]);
        Assert.Equal(seed.Group.ToString(), (string)(await Read(client.GetAsync($"api/ioc/getSelectedGroups/{id}"))).Single());

        // a user who manages another group neither changes nor deletes the entry, and adds one on a
        // device of its own; a partner with no groups lists only its permitted users' entries
        var own = Seed();
        var manager = await _server.SignInAsUserAsync("ioc-" + Hex(6), UserRole.User, PageId.IoCList | PageId.Settings, own.Group);
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.PutAsync($"api/ioc/{id}", Json(new { ioCType = IoCType.Sha256, fingerprint = Hex(64), size = 1, selectedGroups = new[] { own.Group } }))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.DeleteAsync($"api/ioc/{id}")).StatusCode);
        Assert.Equal(edited, (string)(await Read(client.GetAsync($"api/ioc/{id}")))["fingerprint"]);
        await Read(manager.PostAsync("api/ioc/create", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["IoCType"] = ((int)IoCType.Sha256).ToString(), ["Fingerprint"] = Hex(64), ["Size"] = "100", ["SelectedDevices"] = own.Device.ToString()
        })));
        var partner = await _server.SignInAsUserAsync("ioc-partner-" + Hex(6), UserRole.Partner, PageId.IoCList | PageId.Settings);
        Assert.DoesNotContain(await ConsoleServer.RowsAsync(partner, list), r => (string)r["id"] == id);

        // the dialog shows the manager its entry of an indicator that is listed first on a group it
        // does not manage
        var duplicate = Hex(64);
        using (var db = _server.Database.Context())
        {
            db.IoCList.Add(new IoCListItem { Id = Guid.Parse("00000000-0000-0000-0000-" + Hex(12)), IoCType = IoCType.Sha256, Fingerprint = duplicate, Size = 9, ListedGroups = [new GroupBlackAndWhiteEntry { GroupId = seed.Group }] });
            db.IoCList.Add(new IoCListItem { Id = Guid.Parse("ffffffff-0000-0000-0000-" + Hex(12)), IoCType = IoCType.Sha256, Fingerprint = duplicate, Size = 9, ListedGroups = [new GroupBlackAndWhiteEntry { GroupId = own.Group }] });
            db.SaveChanges();
        }
        var dialog = await ConsoleServer.RowsAsync(manager, "api/ioc/iocList?isDialog=true&isJustAddedItems=false&start=0&length=500");
        Assert.StartsWith("ffffffff", (string)dialog.Single(r => (string)r["fingerprint"] == duplicate)["id"]);

        // export (a workbook), download, import (a form post)
        var fileName = (string)(await Read(client.PostAsync("api/ioc/export", Json(new[] { id }))))["fileName"];
        var workbook = await client.GetByteArrayAsync($"api/ioc/download/{fileName}");
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(workbook, 0, 2));
        var imported = Hex(64);
        await Read(client.PostAsync("api/ioc/import", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["FileName"] = "ioc.json",
            ["FileText"] = JsonConvert.SerializeObject(new[] { new { IoCType = IoCType.Sha256, Fingerprint = imported, Size = 7, Description = "imported", Url = (string)null, Process = (string)null, FilePath = (string)null } })
        })));
        Assert.Contains(await ConsoleServer.RowsAsync(client, list), r => (string)r["fingerprint"] == imported);

        await Read(client.DeleteAsync($"api/ioc/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/ioc/{id}")).StatusCode);
        await Read(client.DeleteAsync("api/ioc/deleteAll/false"));
        Assert.Empty(await ConsoleServer.RowsAsync(client, list));
        await Read(client.DeleteAsync("api/files/whitelist/deleteAll/false"));
    }

    [Theory]
    [InlineData("api/files/whitelist/")]
    [InlineData("api/urls/whitelist/")]
    [InlineData("api/ioc/")]
    [InlineData("api/usbs/")]
    [InlineData("api/usbs/blacklist/")]
    public async Task AMissingEntryIsNotFound(string prefix)
    {
        var client = await _server.SignInAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(prefix + Guid.NewGuid())).StatusCode);
    }

    [Theory]
    [InlineData("api/files/whitelist?isDialog=false")]
    [InlineData("api/urls/whitelist?isDialog=false")]
    [InlineData("api/ioc/iocList?isDialog=false")]
    [InlineData("api/usbs?isDialog=false&isJustAddedItems=false")]
    public async Task ListsRefuseACallerNotSignedIn(string url)
    {
        using var anonymous = _server.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(url)).StatusCode);
    }

    [Theory]
    [InlineData("api/files/whitelist/import", "", HttpStatusCode.BadRequest)]
    [InlineData("api/files/whitelist/import", "[{\"Description\":\"x\",\"Fingerprint\":\"not-a-hash\",\"Size\":1}]", HttpStatusCode.NotFound)]
    [InlineData("api/usbs/import", "", HttpStatusCode.BadRequest)]
    [InlineData("api/usbs/blacklist/import", "", HttpStatusCode.BadRequest)]
    public async Task AnImportWithNothingToTakeIsRefused(string url, string fileText, HttpStatusCode expected)
    {
        var client = await _server.SignInAsync();
        Assert.Equal(expected, (await client.PostAsync(url, Json(new { fileName = "a.txt", fileText, authPeriod = AllDay }))).StatusCode);
    }

    [Fact]
    public async Task AddingAFileFromAScanLogNeedsTheLogAndADevice()
    {
        var client = await _server.SignInAsync();
        var seed = Seed();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/files/whitelist/addWhiteListOnDevice", Json(new { id = seed.File.Id }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("api/files/whitelist/addWhiteListOnDevice",
            Json(new { id = Guid.NewGuid(), selectedDevices = new[] { seed.Device } }))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/urls/whitelist", Json(new { url = "  " }))).StatusCode);
    }
}
