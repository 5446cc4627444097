using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Xunit;
using static Valvarel.RemoteAdministrator.Tests.ConsoleServer;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Security policies, scan exclusions and firewall rules, called on the started console server as
/// the console calls them, and read back through their own list and get endpoints.
/// </summary>
[Collection("console")]
public class PoliciesControllerTests(ConsoleServer server)
{
    private const string Product = "91967d6d-de01-41c3-8135-74f4a27624f9"; // LansaRa Endpoint Security

    private static object PolicyBody(string name, string scan, string users = "", string groups = "", string devices = "") => new
    {
        name,
        product = Product,
        productVersion = (string)null,
        properties = new { scanArchives = new { state = 1, value = scan } },
        selectedDevices = devices,
        selectedGroups = groups,
        selectedUsers = users
    };

    [Fact]
    public async Task PolicyIsCreatedListedUpdatedWithHistoryAndDeleted()
    {
        using var client = await server.SignInAsync();
        var name = "policy-" + Guid.NewGuid().ToString("N")[..8];

        var created = await client.PostAsync("api/Policies", Json(PolicyBody(name, "true")));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (string)(await ReadAsync(created))["id"];

        var policy = await ReadAsync(await client.GetAsync($"api/Policies/{id}"));
        Assert.Equal(name, (string)policy["name"]);
        Assert.Equal("true", (string)policy["properties"].Single(p => (string)p["name"] == "ScanArchives")["value"]);
        Assert.Contains(await RowsAsync(client, "api/Policies"), p => (string)p["id"] == id);

        var updated = await client.PutAsync($"api/Policies/{id}", Json(PolicyBody(name + "-2", "false")));
        Assert.Equal(HttpStatusCode.Created, updated.StatusCode);
        policy = await ReadAsync(await client.GetAsync($"api/Policies/{id}"));
        Assert.Equal(name + "-2", (string)policy["name"]);
        Assert.Equal("false", (string)policy["properties"].Single(p => (string)p["name"] == "ScanArchives")["value"]);

        var history = await RowsAsync(client, $"api/Policies/{id}/getPolicyHistory");
        Assert.Equal(new[] { "ChangePolicy", "CreatePolicy" }, history.Select(h => (string)h["name"]));
        var detail = await RowsAsync(client, $"api/Policies/{history[0]["id"]}/getPolicyHistoryDetail");
        Assert.Contains(detail, d => (string)d["name"] == "PolicyName" && (string)d["newValue"]["value"] == name + "-2");

        Assert.Equal(HttpStatusCode.Created, (await client.DeleteAsync($"api/Policies/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Policies/{id}")).StatusCode);
    }

    [Fact]
    public async Task PolicyIsAssignedToGroupsDevicesAndUsersAndItsStatusIsChecked()
    {
        using var client = await server.SignInAsync();
        var group = new Group { Id = Guid.NewGuid(), Name = "group-" + Guid.NewGuid().ToString("N")[..8], Description = "", Parameters = "", Subnet = "" };
        var device = new Device { Id = Guid.NewGuid(), Name = "device-" + Guid.NewGuid().ToString("N")[..8], GroupId = group.Id };
        Guid adminId;
        using (var db = server.Database.Context())
        {
            db.Groups.Add(group);
            db.Devices.Add(device);
            db.SaveChanges();
            adminId = db.Users.Single(u => u.Name == AdminName).Id;
        }

        var first = (string)(await ReadAsync(await client.PostAsync("api/Policies",
            Json(PolicyBody("assigned", "true", adminId.ToString(), group.Id.ToString(), device.Id.ToString())))))["id"];

        Assert.Equal(new[] { group.Id.ToString() }, (await ReadAsync(await client.GetAsync($"api/Policies/getSelectedGroups/{first}"))).Values<string>());
        Assert.Equal(new[] { device.Id.ToString() }, (await ReadAsync(await client.GetAsync($"api/Policies/getSelectedDevices/{first}"))).Values<string>());
        Assert.Equal(new[] { adminId.ToString() }, (await ReadAsync(await client.GetAsync($"api/Policies/getSelectedUsers/{first}"))).Values<string>());
        Assert.Equal(new[] { first }, (await RowsAsync(client, $"api/Policies?groupId={group.Id}")).Select(p => (string)p["id"]));
        Assert.Equal(new[] { first }, (await RowsAsync(client, $"api/Policies?deviceId={device.Id}")).Select(p => (string)p["id"]));

        // The device has not been seen since the policy changed, so the policy is still on its way.
        var devices = await RowsAsync(client, $"api/Policies/{first}/getDevicesPolicyDetail");
        Assert.Equal((int)DevicePolicyStatus.Assigned, (int)devices.Single()["devicePolicyStatus"]);

        // A second policy for the same group reports the setting the first one already sets there.
        var conflicts = await ReadAsync(await client.PostAsync("api/Policies/checkGroupOrDeviceHasPolicy", Json(new
        {
            policyId = Guid.NewGuid(),
            groupsList = new[] { group.Id },
            devicesList = Array.Empty<Guid>(),
            usersList = Array.Empty<Guid>(),
            policyEntry = new { properties = new { scanArchives = new { state = 1, value = "false" } } }
        })));
        var conflict = conflicts.Single();
        Assert.Equal(first, (string)conflict["policyId"]);
        Assert.Equal(group.Name, (string)conflict["name"]);
        Assert.Equal(new[] { "ScanArchives" }, conflict["settings"].Values<string>());

        // A no-risk group's devices are those with an agent at no risk.
        var riskGroup = new Group { Id = Guid.NewGuid(), Name = "risk-" + group.Name, Description = "", Parameters = "", Subnet = "", Type = GroupType.RiskLevel, RiskLevel = RiskLevel.NoRisk };
        Device RiskDevice(RiskLevel level) => new Device { Id = Guid.NewGuid(), Name = level + "-" + group.Name, GroupId = riskGroup.Id, Agents = new[] { new Agent { Id = Guid.NewGuid(), Type = AgentType.EndpointSecurity, RiskLevel = level } } };
        using (var db = server.Database.Context())
        {
            db.Groups.Add(riskGroup);
            db.Devices.AddRange(RiskDevice(RiskLevel.NoRisk), RiskDevice(RiskLevel.High));
            db.SaveChanges();
        }
        var riskPolicy = (string)(await ReadAsync(await client.PostAsync("api/Policies", Json(PolicyBody("risk", "true", groups: riskGroup.Id.ToString())))))["id"];
        var riskRows = (JArray)(await ReadAsync(await client.PostAsync($"api/Policies/get_devices?policyId={riskPolicy}&groupId={riskGroup.Id}", Json(new { }))))["pagedRows"];
        Assert.Equal(new[] { "NoRisk-" + group.Name }, riskRows.Select(d => (string)d["name"]));
    }

    [Fact]
    public async Task PolicyEditorLookupsDefaultCompareAndImportAnswer()
    {
        using var client = await server.SignInAsync();
        var id = (string)(await ReadAsync(await client.PostAsync("api/Policies", Json(PolicyBody("lookup", "true")))))["id"];

        Assert.Contains(Product, (await ReadAsync(await client.GetAsync("api/Policies/getProducts"))).Values<string>());
        Assert.Contains(await ReadAsync(await client.GetAsync($"api/Policies/compare?productId={Product}")), p => (string)p["id"] == id);
        Assert.Equal(Guid.Empty.ToString(), (string)(await ReadAsync(await client.GetAsync("api/Policies/default")))["id"]);
        Assert.IsType<JArray>(await ReadAsync(await client.GetAsync("api/Policies/getMimeTypes")));
        Assert.IsType<JArray>(await ReadAsync(await client.GetAsync("api/Policies/getMediaTypes")));

        var file = JsonConvert.SerializeObject(new
        {
            name = "imported",
            productId = Product,
            properties = new[] { new { name = "EnableDeviceControl", state = 1, value = "{\"mediaTypes\":3}" } }
        });
        var imported = await ReadAsync(await client.PostAsync("api/Policies/importPolicy", Json(new { fileName = "p.json", fileText = file })));
        Assert.Equal("imported", (string)imported["name"]);
        var control = JObject.Parse((string)imported["properties"].Single()["value"]);
        Assert.Equal(new[] { "USB Drives", "CD/DVD" }, control["mediaTypeList"].Values<string>());
    }

    [Theory]
    [InlineData("POST", "api/Policies/importPolicy", "{\"fileName\":\"p.json\",\"fileText\":\"\"}", HttpStatusCode.BadRequest)]
    [InlineData("GET", "api/Policies/getFilteredPoliciesForGroup", null, HttpStatusCode.BadRequest)]
    [InlineData("GET", "api/Policies/00000000-0000-0000-0000-0000000000ff", null, HttpStatusCode.NotFound)]
    [InlineData("PUT", "api/Policies/00000000-0000-0000-0000-0000000000ff", "{\"name\":\"x\"}", HttpStatusCode.NotFound)]
    [InlineData("DELETE", "api/Policies/00000000-0000-0000-0000-0000000000ff", null, HttpStatusCode.NotFound)]
    [InlineData("POST", "api/ExcludedItems", "{\"key\":\"ExcludedExtensions\",\"value\":\" \"}", HttpStatusCode.BadRequest)]
    [InlineData("POST", "api/ExcludedItems", "{\"key\":\"Other\",\"value\":\"{}\"}", HttpStatusCode.BadRequest)]
    [InlineData("POST", "api/ExcludedItems/import", "{\"fileText\":\"file:/tmp\",\"itemType\":1}", HttpStatusCode.NotFound)]
    [InlineData("DELETE", "api/Firewalls/00000000-0000-0000-0000-0000000000ff", null, HttpStatusCode.NotFound)]
    [InlineData("GET", "api/Firewalls/00000000-0000-0000-0000-0000000000ff/changeFirewallState", null, HttpStatusCode.BadRequest)]
    public async Task RequestsTheJobsTurnAwayAreRefused(string method, string url, string body, HttpStatusCode expected)
    {
        using var client = await server.SignInAsync();
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (body != null)
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        Assert.Equal(expected, (await client.SendAsync(request)).StatusCode);
    }

    [Theory]
    [InlineData(ExcludedItemType.ExcludedExtensions, "extensions", ".p1", "ext:")]
    [InlineData(ExcludedItemType.ExcludedPaths, "paths", "/opt/p1", "file:")]
    [InlineData(ExcludedItemType.ExcludedWindowsProcesses, "windowsProcesses", "p1.exe", "windowsprocess:")]
    [InlineData(ExcludedItemType.ExcludedLinuxProcesses, "linuxProcesses", "/usr/bin/p1", "linuxprocess:")]
    public async Task ScanExclusionIsAddedEditedExportedImportedAndDeleted(ExcludedItemType type, string list, string value, string prefix)
    {
        using var client = await server.SignInAsync();
        var key = type.ToString();
        var url = $"api/ExcludedItems/{list}?isDialog=false";
        string Entry(string name) => JsonConvert.SerializeObject(new { excludeName = name, selectedDevices = Array.Empty<Guid>(), selectedGroups = Array.Empty<Guid>() });

        Assert.True((bool)await ReadAsync(await client.PostAsync("api/ExcludedItems", Json(new { key, value = Entry(value) }))));
        var id = (string)(await RowsAsync(client, url)).Single(r => (string)r["value"] == value)["id"];

        var edited = value.Replace("p1", "p2");
        Assert.True((bool)await ReadAsync(await client.PutAsync("api/ExcludedItems", Json(new { id, key, value = Entry(edited) }))));
        Assert.Contains(await RowsAsync(client, url), r => (string)r["id"] == id && (string)r["value"] == edited);

        var export = await ReadAsync(await client.PostAsync("api/ExcludedItems/export", Json(new { selectedValues = new[] { id }, exportType = type })));
        var file = await client.GetStringAsync($"api/ExcludedItems/downloadExportedFile?excludedItemType={type}&fileName={export["fileName"]}");
        Assert.Equal(prefix + edited, file);

        var imported = value.Replace("p1", "p3");
        Assert.True((bool)await ReadAsync(await client.PostAsync("api/ExcludedItems/import", Json(new { fileName = "i.txt", fileText = prefix + imported, itemType = type }))));
        Assert.Contains(await RowsAsync(client, url), r => (string)r["value"] == imported);

        (await client.DeleteAsync($"api/ExcludedItems/{id}/{key}")).EnsureSuccessStatusCode();
        Assert.DoesNotContain(await RowsAsync(client, url), r => (string)r["id"] == id);
        (await client.DeleteAsync($"api/ExcludedItems/deleteAll/{key}/false")).EnsureSuccessStatusCode();
        Assert.Empty(await RowsAsync(client, url));
    }

    [Fact]
    public async Task FirewallRuleIsCreatedEditedReorderedSwitchedAndDeleted()
    {
        using var client = await server.SignInAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        object Rule(string name, JToken id = null) => new { id = (Guid?)id ?? Guid.Empty, name, pfRuleActionType = 1, pfRuleDirectionType = 1, pfRuleProtocolType = 1, localPorts = "8080", remotePorts = "", localAddresses = "", remoteAddresses = "", typesAndCodes = "", applicationName = "" };
        async Task<JToken> Find(string name) => (await RowsAsync(client, "api/Firewalls")).Single(r => (string)r["name"] == name);

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/Firewalls", Json(Rule("a-" + tag)))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/Firewalls", Json(Rule("b-" + tag)))).StatusCode);
        var a = await Find("a-" + tag);
        var b = await Find("b-" + tag);
        Assert.Equal((int)a["ordinal"] + 1, (int)b["ordinal"]);
        Assert.True((bool)a["isActive"]);

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync($"api/Firewalls/{a["id"]}", Json(Rule("c-" + tag, a["id"])))).StatusCode);
        Assert.Equal("c-" + tag, (string)(await ReadAsync(await client.GetAsync($"api/Firewalls/{a["id"]}")))["name"]);

        var bFirst = (int)(await Find("b-" + tag))["ordinal"] < (int)(await Find("c-" + tag))["ordinal"];
        (await client.GetAsync($"api/Firewalls/{b["id"]}/{a["id"]}/swapRule")).EnsureSuccessStatusCode();
        Assert.Equal(!bFirst, (int)(await Find("b-" + tag))["ordinal"] < (int)(await Find("c-" + tag))["ordinal"]);

        (await client.GetAsync($"api/Firewalls/{a["id"]}/changeFirewallState")).EnsureSuccessStatusCode();
        Assert.False((bool)(await Find("c-" + tag))["isActive"]);
        (await client.GetAsync($"api/Firewalls/{a["id"]}/changeFirewallState")).EnsureSuccessStatusCode();
        Assert.True((bool)(await Find("c-" + tag))["isActive"]);

        (await client.DeleteAsync($"api/Firewalls/{a["id"]}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Firewalls/{a["id"]}")).StatusCode);
    }
}
