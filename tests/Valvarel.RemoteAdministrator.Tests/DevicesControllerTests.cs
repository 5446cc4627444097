using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Devices, groups, device users, agents' inventory, network, nodes and helpers, called on the
/// started console server as the console calls them. The devices are made with the program's own
/// DbContext, as the agent service stores a registration.
/// </summary>
[Collection("console")]
public class DevicesControllerTests
{
    private readonly ConsoleServer _server;

    public DevicesControllerTests(ConsoleServer server) => _server = server;

    private async Task<(Guid Device, Guid Agent)> AddDeviceAsync(string name, int daysAgo = 0, bool withAgent = true, Guid? group = null)
    {
        var device = new Device { Id = Guid.NewGuid(), Name = name, GroupId = group, PlatformName = name + "-os", PlatformType = DevicePlatform.Linux, LastSeenTime = DateTime.UtcNow.AddDays(-daysAgo) };
        var agentId = Guid.NewGuid();
        if (withAgent)
            device.Agents = new[] { new Agent { Id = agentId, Type = AgentType.Agent, State = AgentState.UpdateNeeded, AntivirusEngineVersion = "9.9." + name } };
        using var db = _server.Database.Context();
        db.Devices.Add(device);
        await db.SaveChangesAsync();
        return (device.Id, agentId);
    }

    private static async Task<JToken> Send(HttpClient client, HttpMethod method, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : ConsoleServer.Json(body) };
        return await ConsoleServer.ReadAsync(await client.SendAsync(request));
    }

    private static string[] Names(JToken table, string field = "name") => table["pagedRows"].Select(x => (string)x[field]).ToArray();

    private async Task<Guid> AddGroupAsync(HttpClient client, string name, Guid parent)
    {
        await Send(client, HttpMethod.Post, "api/Groups", new { name, description = "", type = 0, parentId = parent, subnet = "", distinguishedName = "", parameters = "" });
        return _server.Database.Context().Groups.Single(x => x.Name == name).Id;
    }

    [Fact]
    public async Task DevicesAreListedSearchedShownAndNicknamed()
    {
        var client = await _server.SignInAsync();
        var (id, _) = await AddDeviceAsync("stale-pc", daysAgo: 20);
        await AddDeviceAsync("bare-pc", withAgent: false);

        var search = await Send(client, HttpMethod.Get, "api/Devices?filter=stale-pc&limit=5");
        Assert.Equal(new[] { "stale-pc" }, Names(search));
        Assert.Equal(1, (int)search["iTotalDisplayRecords"]);
        Assert.Contains("stale-pc-os", (await Send(client, HttpMethod.Get, "api/Devices/operatingSystems")).Values<string>());
        Assert.Contains("stale-pc", Names(await Send(client, HttpMethod.Get, "api/Devices/notConnectedMoreThan10Days")));
        Assert.Contains("stale-pc", Names(await Send(client, HttpMethod.Get, "api/Devices/agentsNeedToUpdate")));
        Assert.Contains("bare-pc", Names(await Send(client, HttpMethod.Get, "api/Devices/agentNotInstalled"), "deviceName"));
        Assert.Contains("9.9.stale-pc", (await Send(client, HttpMethod.Get, "api/Devices/getAgentVersionList")).Values<string>());

        await Send(client, HttpMethod.Post, "api/Devices/addDeviceNickname", new { deviceId = id, nickname = "front desk" });
        Assert.Equal("front desk", (string)(await Send(client, HttpMethod.Get, $"api/Devices/{id}"))["nickname"]);
    }

    [Fact]
    public async Task DevicesAreMovedToAGroupAndRemoved()
    {
        var client = await _server.SignInAsync();
        var (id, agent) = await AddDeviceAsync("moved-pc");
        var group = await AddGroupAsync(client, "moved-to", Guid.Empty);

        await Send(client, HttpMethod.Put, "api/Devices/moveDevicesToGroup", new { groupId = group, selectedDevices = new[] { id } });
        Assert.Equal(group, (Guid)(await Send(client, HttpMethod.Get, $"api/Devices/{id}"))["groupId"]);

        // The vendor portal's host does not resolve here: the licence-seat release runs its error path.
        await Send(client, HttpMethod.Delete, $"api/Devices/{id}/removeDevice");
        // The queued removal runs at once in the background: the agent is marked, or already gone.
        var read = await client.GetAsync($"api/Agents/{agent}");
        if (read.StatusCode != HttpStatusCode.NotFound)
            Assert.Equal((int)AgentState.RemovePlanned, (int)(await ConsoleServer.ReadAsync(read))["state"]);
    }

    [Fact]
    public async Task DevicePoliciesAreAddedOrderedAndRemoved()
    {
        var client = await _server.SignInAsync();
        var (id, _) = await AddDeviceAsync("policy-pc");
        using var db = _server.Database.Context();
        var policies = await db.Policies.OrderBy(x => x.Name).Select(x => x.Id).Take(2).ToListAsync();

        await Send(client, HttpMethod.Post, $"api/Devices/{id}/policies", policies);
        await Send(client, HttpMethod.Post, $"api/Devices/{id}/moveDown", new { policyId = policies[0] });
        Assert.Equal(policies.AsEnumerable().Reverse(), db.DevicePolicies.Where(x => x.DeviceId == id).OrderBy(x => x.Ordinal).Select(x => x.PolicyId));

        await Send(client, HttpMethod.Delete, $"api/Devices/{id}/policies/{policies[0]}");
        Assert.Equal(new[] { policies[1] }, db.DevicePolicies.Where(x => x.DeviceId == id).Select(x => x.PolicyId));
    }

    [Fact]
    public async Task DeviceLogsAndReportsAreRead()
    {
        var client = await _server.SignInAsync();
        var (id, _) = await AddDeviceAsync("logged-pc");
        var commandId = Guid.NewGuid();
        using (var db = _server.Database.Context())
        {
            db.CLLogs.Add(new CLLog { Id = commandId, DeviceId = id, Application = "bash", Command = "ls -la" });
            db.FileIntegrities.Add(new FileIntegrity { Id = Guid.NewGuid(), DeviceId = id, FilePath = "/etc/passwd", FileHash = "abc", SerialNumber = "1" });
            db.InternetActivityLogs.Add(new InternetActivityLog { Id = Guid.NewGuid(), DeviceId = id, AppName = "curl", Upload = 1, Download = 2, CreationTime = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        Assert.Equal(new[] { "ls -la" }, Names(await Send(client, HttpMethod.Get, $"api/Devices/getCommandLineLogs?deviceId={id}"), "command"));
        Assert.Equal(new[] { "/etc/passwd" }, Names(await Send(client, HttpMethod.Get, $"api/Devices/getFileIntegrityLogs?deviceId={id}"), "filePath"));
        Assert.Equal(new[] { "curl" }, Names(await Send(client, HttpMethod.Get, $"api/Devices/{id}/activities"), "appName"));
        Assert.Contains("curl", Names(await Send(client, HttpMethod.Get, "api/Devices/InternetActivitiesLast30Days/internetActivity"), "appName"));
        Assert.Empty(Names(await Send(client, HttpMethod.Get, $"api/DeviceUsers/{id}")));
        using var manager = await _server.SignInAsUserAsync("device-users-manager", UserRole.User, PageId.Devices, _server.NewGroup());
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.GetAsync($"api/DeviceUsers/{id}")).StatusCode);

        await Send(client, HttpMethod.Delete, $"api/Devices/{commandId}/removeCommandLineLog");
        Assert.Empty(Names(await Send(client, HttpMethod.Get, $"api/Devices/getCommandLineLogs?deviceId={id}"), "command"));
    }

    [Fact]
    public async Task AgentsInventoryIsReadAndAgentTasksAreCreated()
    {
        var client = await _server.SignInAsync();
        var (id, agent) = await AddDeviceAsync("inventory-pc");
        using (var db = _server.Database.Context())
        {
            db.InstalledApplications.Add(new InstalledApplication { Id = Guid.NewGuid(), DeviceId = id, Name = "nano", Publisher = "GNU", Version = "7", IsPatchNeeded = true });
            db.NetworkAdapters.Add(new NetworkAdapter { Id = Guid.NewGuid(), DeviceId = id, Name = "eth0", Mac = "00:11:22:33:44:55" });
            db.StorageDisks.Add(new StorageDisk { Id = Guid.NewGuid(), DeviceId = id, Name = "/dev/sda", TotalSize = 100, FreeSize = 40 });
            db.WindowsUpdates.Add(new WindowsUpdate { Id = Guid.NewGuid(), DeviceId = id, Name = "KB5001", Time = DateTime.UtcNow });
            var threat = new Threat { Id = Guid.NewGuid(), Name = "inventory-threat", ThreatType = ThreatType.File };
            db.Threats.Add(threat);
            db.FileScanLogEntries.Add(new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = agent, ThreatId = threat.Id, DetectedAt = DateTime.UtcNow, Location = "/tmp/x" });
            await db.SaveChangesAsync();
        }

        Assert.Equal(new[] { "nano" }, Names(await Send(client, HttpMethod.Get, $"api/Agents/installedApplications?deviceId={id}")));
        Assert.Contains("inventory-pc", Names(await Send(client, HttpMethod.Get, "api/Agents"), "deviceName"));
        Assert.Equal(new[] { "eth0" }, Names(await Send(client, HttpMethod.Get, $"api/Agents/networkAdapters?deviceId={id}")));
        Assert.Equal(new[] { "/dev/sda" }, Names(await Send(client, HttpMethod.Get, $"api/Agents/storagedisks?deviceId={id}")));
        Assert.Equal(new[] { "KB5001" }, Names(await Send(client, HttpMethod.Get, $"api/Agents/windowsUpdates?deviceId={id}")));
        Assert.Equal(new[] { "KB5001" }, (await Send(client, HttpMethod.Get, $"api/Agents/windowsUpdates?deviceId={id}&isJustBringName=true")).Values<string>());
        Assert.Contains("9.9.inventory-pc", (await Send(client, HttpMethod.Get, "api/Agents/getVersion")).Values<string>());
        // The Endpoint Agent product's id.
        Assert.Contains("9.9.inventory-pc", (await Send(client, HttpMethod.Get, "api/Agents/getProductVersion/e2970c9f-45d8-450b-b156-7893009c2f59")).Values<string>());

        // Installed-application report (by name, and patch-needed ones of chosen devices) and infected devices.
        Assert.Contains("inventory-pc", Names(await Send(client, HttpMethod.Get, "api/Devices/Undefined/installedApplication?installedApplication=nan")));
        Assert.Equal(new[] { "nano" }, Names(await Send(client, HttpMethod.Get, $"api/Devices/PatchNeededApplications/installedApplication?selectedDevices={id}"), "appName"));
        Assert.Contains("inventory-pc", (await Send(client, HttpMethod.Get, "api/Devices/getInfectedDevices")).Select(x => (string)x["name"]));

        // Whitelist data as the agent uploads it to the agent service (an entry it removes is deleted): shown,
        // and its removal is an agent task naming the agent's own ids.
        async Task WhiteList(params object[] entries) => Assert.Equal(HttpStatusCode.OK,
            (await _server.Agent.Send(HttpMethod.Post, $"api/Agents/{agent}/logs/whitelist", new { entries })).StatusCode);
        await WhiteList(new { id = 7, fileName = "tool.exe", size = 1, creationTime = DateTime.UtcNow }, new { id = 8, fileName = "old.exe", size = 1, creationTime = DateTime.UtcNow });
        await WhiteList(new { id = 8, isRemoved = true });
        var whiteListed = Assert.Single((await Send(client, HttpMethod.Get, $"api/Agents/{id}/whiteListData"))["pagedRows"]);
        Assert.Equal("tool.exe", (string)whiteListed["fileName"]);
        await Send(client, HttpMethod.Post, "api/Agents/removeWhiteListData", new { ids = new[] { (Guid)whiteListed["id"] } });

        await Send(client, HttpMethod.Post, $"api/Agents/{agent}/tasks", new { type = (int)AgentTaskType.QuickScan });
        using var check = _server.Database.Context();
        Assert.Equal(AgentTaskType.QuickScan, check.AgentSubtasks.Include(x => x.Task).Single(x => x.AgentId == agent && x.Type != AgentTaskType.DeleteFromWhiteList).Task.Type);
        Assert.Equal("{\"Ids\":[7]}", check.AgentSubtasks.Single(x => x.AgentId == agent && x.Type == AgentTaskType.DeleteFromWhiteList).Arguments);
    }

    [Fact]
    public async Task GroupsAreCreatedEditedAndMoved()
    {
        var client = await _server.SignInAsync();
        var parent = await AddGroupAsync(client, "parent-g", Guid.Empty);
        var child = await AddGroupAsync(client, "child-g", Guid.Empty);

        await Send(client, HttpMethod.Put, $"api/Groups/{child}?isSync=false", new { id = child, name = "child-renamed", description = "", type = 0, parentId = Guid.Empty, subnet = "", distinguishedName = "", parameters = "" });
        Assert.Equal("child-renamed", (string)(await Send(client, HttpMethod.Get, $"api/Groups/getGroupNameById/{child}"))["value"]);

        await Send(client, HttpMethod.Post, $"api/Groups/{child}/{parent}/move");
        Assert.Equal(parent, (Guid)(await Send(client, HttpMethod.Get, $"api/Groups/{child}"))["parentId"]);
        // An edit that would put the parent under its own child is refused.
        var cycle = ConsoleServer.Json(new { id = parent, name = "parent-g", description = "", type = 0, parentId = child, subnet = "", distinguishedName = "", parameters = "" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PutAsync($"api/Groups/{parent}?isSync=false", cycle)).StatusCode);
        Assert.Contains("parent-g", (await Send(client, HttpMethod.Get, "api/Groups")).ToString());

        // The deployment page's flat list, the Windows installer's tree (no Linux, Mac or mobile
        // groups) and the partners' groups.
        Assert.Contains("All > parent-g > child-renamed", (await Send(client, HttpMethod.Get, "api/Groups/groupsByDeployments?flatten=true&type=static")).Select(x => (string)x["name"]));
        var windowsTree = (await Send(client, HttpMethod.Get, "api/Groups/groupsForWindowsDevice"))["children"].Select(x => (string)x["name"]).ToArray();
        Assert.Contains("Windows Computers", windowsTree);
        Assert.DoesNotContain("Linux Computers", windowsTree);
        using var db = _server.Database.Context();
        var partner = new User { Id = Guid.NewGuid(), Name = "partner@example.test", Role = UserRole.Partner, ResellerType = ResellerType.Distributor };
        db.Users.Add(partner);
        var partnerGroup = new Group { Id = Guid.NewGuid(), Name = "partner-g", UserId = partner.Id, ResellerType = ResellerType.Distributor };
        db.Groups.Add(partnerGroup);
        await db.SaveChangesAsync();
        Assert.Contains("partner-g", (await Send(client, HttpMethod.Get, "api/Groups/getPartnerGroups")).Select(x => (string)x["name"]));
        // A user who manages another group is not shown the partner's tree.
        using var manager = await _server.SignInAsUserAsync("groups-manager", UserRole.User, PageId.Devices, _server.NewGroup());
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.GetAsync($"api/Groups?globalPartnerId={partnerGroup.Id}")).StatusCode);
        // A user the partner made, who manages a top-level group, lists it.
        var topGroup = _server.NewGroup();
        using var partnersUser = await _server.SignInAsUserAsync("partners-user", UserRole.User, PageId.Devices, topGroup);
        await db.Users.Where(x => x.Name == "partners-user").ExecuteUpdateAsync(s => s.SetProperty(x => x.CreatedByUserId, partner.Id));
        Assert.Contains(topGroup.ToString(), (await Send(partnersUser, HttpMethod.Get, "api/Groups")).ToString());
    }

    [Fact]
    public async Task GroupIsDeletedWithItsSubgroups()
    {
        var client = await _server.SignInAsync();
        var parent = await AddGroupAsync(client, "kept-g", Guid.Empty);
        var deleted = await AddGroupAsync(client, "deleted-g", parent);
        var subgroup = await AddGroupAsync(client, "deleted-sub-g", deleted);
        var (device, _) = await AddDeviceAsync("sub-g-pc", group: subgroup);

        Assert.True((bool)await Send(client, HttpMethod.Delete, $"api/Groups/{deleted}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Groups/{deleted}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Groups/{subgroup}")).StatusCode);
        Assert.Equal(parent, (Guid)(await Send(client, HttpMethod.Get, $"api/Groups/{parent}"))["id"]);
        // The subgroup's devices are not loaded with it: the closing update leaves them in no group.
        Assert.Equal(Guid.Empty, (Guid)(await Send(client, HttpMethod.Get, $"api/Devices/{device}"))["groupId"]);
    }

    /// <summary>
    /// The LDAP OU sync binds to the group's directory server on LDAP's port 389 (as the code
    /// connects), here a local slapd. Its device search sorts on cn, which Active Directory orders
    /// but slapd's built-in cn has no ordering rule for: slapd refuses the sort, and the sync ends
    /// on its error path.
    /// </summary>
    [Fact]
    public async Task GroupsAreSyncedWithAnLdapOuAndAssignedToLdapUsers()
    {
        var client = await _server.SignInAsync();
        var group = await AddGroupAsync(client, "ldap-g", Guid.Empty);
        await Send(client, HttpMethod.Post, "api/ValvarelServers", new { name = "ldap-1", type = (int)ValvarelServerType.LDAPServer, host = "127.0.0.1", userName = "cn=admin,dc=valvarel,dc=test", password = "secret" });
        var server = _server.Database.Context().ValvarelServers.Single(x => x.Name == "ldap-1").Id;
        var sync = ConsoleServer.Json(new { id = group, name = "ldap-g", description = "", type = 0, parentId = Guid.Empty, valvarelServerId = server, distinguishedName = "ou=pcs,dc=valvarel,dc=test", subnet = "", parameters = "" });

        var unreachable = await client.PutAsync($"api/Groups/{group}?isSync=true", sync);
        Assert.Equal((HttpStatusCode.BadRequest, "LdapConnectionError"), (unreachable.StatusCode, await unreachable.Content.ReadAsStringAsync()));
        Assert.Equal(ServerTaskStatus.Failed, _server.Database.Context().ServerTasks.Single(x => x.Type == ServerTaskType.LDAPGroupSync).Status);

        var dir = Directory.CreateTempSubdirectory("slapd-sync-").FullName;
        using var slapd = LdapAndSyslogTests.StartSlapd(dir, 389, "", "dn: ou=pcs,dc=valvarel,dc=test\nobjectClass: organizationalUnit\nou: pcs\n\n");
        try
        {
            for (var i = 0; i < 100 && Record.Exception(() => new TcpClient("127.0.0.1", 389).Dispose()) != null; i++)
                await Task.Delay(100);
            var refused = await client.PutAsync($"api/Groups/{group}?isSync=true", sync);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            const string sortRefused = "serverSort control: No ordering rule";
            Assert.Contains(sortRefused, await ConsoleServer.WaitFor(() => Task.FromResult(_server.Output), o => o.Contains(sortRefused)));
        }
        finally
        {
            slapd.Kill(true);
            slapd.WaitForExit();
            Directory.Delete(dir, true);
        }

        // A server that takes SSL is reached on LDAPS's port 636.
        await _server.Database.Context().ValvarelServers.Where(x => x.Id == server).ExecuteUpdateAsync(s => s.SetProperty(x => x.UseSsl, true));
        using (var ldaps = new TcpListener(IPAddress.Loopback, 636))
        {
            ldaps.Start();
            var accepted = 0;
            _ = Task.Run(async () => { while (true) { (await ldaps.AcceptTcpClientAsync()).Dispose(); accepted++; } });
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync($"api/Groups/{group}?isSync=true", sync)).StatusCode);
            Assert.NotEqual(0, accepted);
        }

        await Send(client, HttpMethod.Post, "api/Groups/assignGrouptoLDAPUser", new { idList = new[] { group } });
        Assert.Equal(new[] { group }, (await Send(client, HttpMethod.Get, "api/Groups/getAssignedGroups")).Select(x => (Guid)x));
    }

    [Fact]
    public async Task MovingDevicesToAGroupIsNotifiedByMailAndSyslog()
    {
        var client = await _server.SignInAsync();
        using var syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await Send(client, HttpMethod.Post, "api/ValvarelServers", new
        {
            name = "syslog-1", type = (int)ValvarelServerType.LogServer, host = "127.0.0.1", port = ((IPEndPoint)syslog.Client.LocalEndPoint).Port,
            syslogTransportType = (int)SyslogTransportType.UDP, exportLogsToSyslog = true, logsFormatType = (int)ExportedLogsFormat.JSON
        });
        Assert.True((bool)await Send(client, HttpMethod.Get, "api/Notifications/checkSyslogServerExist"));
        using var db = _server.Database.Context();
        var adminId = db.Users.Single(x => x.Name == ConsoleServer.AdminName).Id;
        await Send(client, HttpMethod.Post, "api/Notifications", new
        {
            type = (int)NotificationType.GroupChangeWarning, notificationSettingsFlag = (int)(NotificationSettingsFlag.IsEmail | NotificationSettingsFlag.IsSyslog),
            message = "Devices moved", mailTo = "moves@example.test", selectedUsers = new[] { adminId }
        });
        var (device, _) = await AddDeviceAsync("notified-pc");
        var group = await AddGroupAsync(client, "notified-g", Guid.Empty);

        await Send(client, HttpMethod.Put, "api/Devices/moveDevicesToGroup", new { groupId = group, selectedDevices = new[] { device } });
        Assert.Contains("Devices moved", _server.LastMailTo("moves@example.test"));
        var datagram = await syslog.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.EndsWith("{\"Notification\":\"Devices moved\"}", Encoding.UTF8.GetString(datagram.Buffer));
        Assert.Contains((await Send(client, HttpMethod.Get, "api/Notifications/getUserNotifications")), x => (int)x["type"] == (int)NotificationType.GroupChangeWarning);

        // The rule (with the administrator's notifications) and the syslog server go, as the other tests expect none.
        await Send(client, HttpMethod.Delete, $"api/Notifications/{db.NotificationSettings.Single(x => x.Type == NotificationType.GroupChangeWarning).Id}");
        await Send(client, HttpMethod.Delete, $"api/ValvarelServers/{db.ValvarelServers.Single(x => x.Name == "syslog-1").Id}");
    }

    [Fact]
    public async Task GroupPoliciesAreAddedOrderedAndRemoved()
    {
        var client = await _server.SignInAsync();
        var group = await AddGroupAsync(client, "policy-g", Guid.Empty);
        var policies = new List<Guid>();
        foreach (var name in new[] { "gp-first", "gp-second" })
            policies.Add((Guid)(await Send(client, HttpMethod.Post, "api/Policies", new { name, product = "91967d6d-de01-41c3-8135-74f4a27624f9", properties = new { scanArchives = new { state = 1, value = "true" } }, selectedDevices = "", selectedGroups = "", selectedUsers = "" }))["id"]);
        Guid[] Order() => _server.Database.Context().GroupPolicies.Where(x => x.GroupId == group).OrderBy(x => x.Ordinal).Select(x => x.PolicyId).ToArray();
        await Send(client, HttpMethod.Post, $"api/Groups/{group}/policies", policies);
        Assert.DoesNotContain("gp-first", Names(await Send(client, HttpMethod.Get, $"api/Policies/getFilteredPoliciesForGroup?groupId={group}")));
        Assert.Equal(policies, Order());

        Assert.True((bool)await Send(client, HttpMethod.Post, $"api/Groups/{group}/moveDown", new { policyId = policies[0] }));
        Assert.Equal(new[] { policies[1], policies[0] }, Order());
        Assert.True((bool)await Send(client, HttpMethod.Post, $"api/Groups/{group}/moveUp", new { policyId = policies[0] }));
        Assert.False((bool)await Send(client, HttpMethod.Post, $"api/Groups/{group}/moveUp", new { policyId = policies[0] }));
        Assert.Equal(policies, Order());

        await Send(client, HttpMethod.Delete, $"api/Groups/{group}/policies/{policies[0]}");
        Assert.Equal(new[] { policies[1] }, Order());
        Assert.Contains("gp-first", Names(await Send(client, HttpMethod.Get, $"api/Policies/getFilteredPoliciesForGroup?groupId={group}")));
    }

    [Fact]
    public async Task MobileLinksAndTheUninstallKeyAreChecked()
    {
        var client = await _server.SignInAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Client().GetAsync("api/Devices/registerMobile/unknown")).StatusCode);
        var wrongKey = await client.PostAsync("api/Devices/any-device/agents/1/confirmlicense", ConsoleServer.Json(new { key = "guess" }));
        Assert.Equal(HttpStatusCode.BadRequest, wrongKey.StatusCode);
    }

    [Fact]
    public async Task NetworkNodesAndUploadedFileHashAreServed()
    {
        var client = await _server.SignInAsync();
        using (var db = _server.Database.Context())
        {
            db.ClusterNodes.Add(new ClusterNode { Id = Guid.NewGuid(), Name = "node-1", HostAddress = "127.0.0.1", Secret = "s", LastSeenTime = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        Assert.Contains("node-1", Names(await Send(client, HttpMethod.Get, "api/Nodes")));
        Assert.NotNull((await Send(client, HttpMethod.Get, "api/Network"))["pagedRows"]);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/Network/{Guid.NewGuid()}")).StatusCode);

        var form = new MultipartFormDataContent { { new ByteArrayContent("abc"u8.ToArray()), "file", "abc.txt" } };
        var hash = await ConsoleServer.ReadAsync(await client.PostAsync($"api/Helpers/calculateHashAndSize/{(int)IoCType.Sha256}", form));
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", (string)hash["fileHash"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("api/Helpers/calculateHashAndSize/1", new MultipartFormDataContent { { new StringContent("x"), "other" } })).StatusCode);
    }

    [Theory]
    [InlineData("GET", "api/Devices/{0}", HttpStatusCode.NotFound)]
    [InlineData("DELETE", "api/Devices/{0}/removeDevice", HttpStatusCode.BadRequest)]
    [InlineData("POST", "api/Devices/{0}/policies", HttpStatusCode.NotFound)]
    [InlineData("GET", "api/Groups/{0}", HttpStatusCode.NotFound)]
    [InlineData("POST", "api/Groups/{0}/policies", HttpStatusCode.NotFound)]
    [InlineData("POST", "api/Agents/removeWhiteListData", HttpStatusCode.BadRequest)]
    public async Task MissingRecordsAreRefused(string method, string path, HttpStatusCode expected)
    {
        var client = await _server.SignInAsync();
        var request = new HttpRequestMessage(new HttpMethod(method), string.Format(path, Guid.NewGuid())) { Content = method == "POST" ? ConsoleServer.Json(Array.Empty<Guid>()) : null };
        Assert.Equal(expected, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task UnsignedRequestsAreRefused()
    {
        var anonymous = _server.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("api/Devices")).StatusCode);
    }
}
