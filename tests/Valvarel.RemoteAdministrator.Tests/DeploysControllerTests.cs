using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Installer properties, installer and script downloads, remote installation by IP and mobile
/// enrolment links, through the started console server as the console calls them.
/// </summary>
[Collection("console")]
public class DeploysControllerTests
{
    private readonly ConsoleServer _server;

    public DeploysControllerTests(ConsoleServer server) => _server = server;

    /// <summary>Its offline-installers folder, wwwroot/OfflineInstaller beside the program.</summary>
    private string OfflineFolder() => Directory.CreateDirectory(Path.Combine(_server.Folder, "wwwroot", "OfflineInstaller")).FullName;

    private Group NewGroup(string name)
    {
        using var db = _server.Database.Context();
        var now = DateTime.UtcNow;
        var group = new Group { Id = Guid.NewGuid(), Name = name, Type = GroupType.Normal, CreationTime = now, ModificationTime = now };
        db.Groups.Add(group);
        db.SaveChanges();
        return group;
    }

    [Fact]
    public async Task InstallerTypesOfferedAreThoseStoredLicencesAllow()
    {
        var client = await _server.SignInAsync();
        var properties = await ConsoleServer.ReadAsync(await client.GetAsync("api/Deploys/getProperties"));
        Assert.Equal("127.0.0.1", (string)properties["valvarelHost"]);

        var extended = await ConsoleServer.ReadAsync(await client.GetAsync("api/Deploys/getExtendedProperties"));
        Assert.Empty((JArray)extended["availableditions"]);

        var license = new License { Id = Guid.NewGuid(), LicenseKey = "deploys-test", Name = "deploys", AppType = AppTypeFlag.EndpointSecurity, CreationTime = DateTime.UtcNow, ModificationTime = DateTime.UtcNow };
        using (var db = _server.Database.Context())
        {
            db.Licenses.Add(license);
            db.SaveChanges();
        }
        try
        {
            extended = await ConsoleServer.ReadAsync(await client.GetAsync("api/Deploys/getExtendedProperties"));
            Assert.Equal(new[] { (int)AgentType.EndpointSecurity }, ((JArray)extended["availableditions"]).Select(x => (int)x));
        }
        finally
        {
            using var db = _server.Database.Context();
            db.Licenses.Remove(db.Licenses.Single(x => x.Id == license.Id));
            db.SaveChanges();
        }
    }

    // An installer not yet downloaded holds back the install task of every device that needs it.
    [Fact]
    public async Task DevicesWhoseInstallerIsNotDownloadedGetNoInstallTask()
    {
        var client = await _server.SignInAsync();
        var group = NewGroup("deploys-check");
        var installer = new Models.Installer { Id = Guid.NewGuid(), AgentType = AgentType.Kiosk, Language = Language.Turkish, Architecture = DeviceArchitecture.Amd64, ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows10, CreationTime = DateTime.UtcNow };
        Device NewDevice(string name) => new Device { Id = Guid.NewGuid(), Name = name, GroupId = group.Id, PlatformType = DevicePlatform.Windows, PlatformVersion = "10.0.19045", Architecture = DeviceArchitecture.Amd64, Agents = new[] { new Agent { Id = Guid.NewGuid(), Type = AgentType.Agent } } };
        var devices = new[] { NewDevice("deploys-check-1"), NewDevice("deploys-check-2") };
        using (var db = _server.Database.Context())
        {
            db.Installers.Add(installer);
            db.Devices.AddRange(devices);
            db.SaveChanges();
        }

        var check = await ConsoleServer.ReadAsync(await client.PostAsync($"api/Devices/{group.Id}/checkInstallersAreUpdate", ConsoleServer.Json(new
        {
            selectedDevices = devices.Select(x => x.Id), agentType = AgentType.Kiosk, language = Language.Turkish
        })));
        Assert.Equal(installer.Id.ToString(), (string)((JArray)check["notAvailableInstallers"]).Single()["id"]);
        using (var db = _server.Database.Context())
        {
            var agents = devices.Select(x => (Guid?)x.Agents.Single().Id).ToList();
            Assert.False(db.AgentSubtasks.Any(x => agents.Contains(x.AgentId)));
        }
    }

    [Fact]
    public async Task InstallerPackageIsBuiltFromTheOfflineInstallerAndDownloaded()
    {
        var client = await _server.SignInAsync();
        var offline = OfflineFolder();
        var group = NewGroup("deploys-package");
        var installer = new Models.Installer { Id = Guid.NewGuid(), Version = "1.0.0", AgentType = AgentType.EndpointSecurity, Language = Language.English, Architecture = DeviceArchitecture.Amd64, ValvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows7, CreationTime = DateTime.UtcNow };
        using (var db = _server.Database.Context())
        {
            db.Installers.Add(installer);
            db.SaveChanges();
        }
        File.WriteAllText(Path.Combine(offline, installer.Id.ToString()), "msi bytes");

        // The MSI, as an agent's installer fetches it (no sign-in).
        using var anonymous = _server.Client();
        var msi = await anonymous.GetAsync($"api/Deploys/{(int)DeviceArchitecture.Amd64}/{(int)Language.English}/{(int)ValvarelOperatingSystemFlag.Windows7}/{(int)AgentType.EndpointSecurity}/downloadMsi");
        Assert.Equal("msi bytes", await msi.Content.ReadAsStringAsync());

        // The package: a deployment per platform, built in the background; the SFX step runs a .bat
        // (cmd, 7z), which this machine cannot start, so the deployment ends Failed.
        var created = await client.PostAsync("api/Deploys/createInstallerPackage", ConsoleServer.Json(new
        {
            host = "127.0.0.1:7500", platforms = new[] { 1 }, language = Language.English, groupId = group.Id
        }));
        Assert.True((bool)await ConsoleServer.ReadAsync(created));
        var deployment = await ConsoleServer.WaitFor(() =>
        {
            using var db = _server.Database.Context();
            return Task.FromResult(db.Deployments.AsNoTracking().Single(x => x.GroupId == group.Id));
        }, x => x.Status == DeploymentStatus.Failed);
        Assert.Equal(DeploymentStatus.Failed, deployment.Status);
        Assert.Equal("http://127.0.0.1:7500", deployment.Host);

        // The package the SFX step would leave under the deployment's id is served to the group's link.
        var path = $"api/Deploys/{(int)DeviceArchitecture.Amd64}/{(int)Language.English}/{(int)ValvarelOperatingSystemFlag.Windows7}/{(int)AgentType.EndpointSecurity}/downloadDeployment?groupId={group.Id}";
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync(path)).StatusCode);
        File.WriteAllText(Path.Combine(offline, deployment.Id.ToString()), "package bytes");
        Assert.Equal("package bytes", await anonymous.GetStringAsync(path));
        // A standard byte range asks for a part of it.
        using var part = new HttpRequestMessage(HttpMethod.Get, path);
        part.Headers.Range = new RangeHeaderValue(0, 6);
        Assert.Equal("package", await (await anonymous.SendAsync(part)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ConfigAndBatchFilesAreWritten()
    {
        var client = await _server.SignInAsync();
        var group = NewGroup("deploys-config");
        var config = await client.GetStringAsync($"api/Deploys/createConfig?groupId={group.Id}&hostAndPort=10.0.0.5:7500");
        Assert.Contains("RemoteHostAddresses=http://10.0.0.5:7500", config);
        Assert.Contains($"InstallLocation={group.Id}", config);

        using var anonymous = _server.Client();
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("api/Deploys/ipDeploymentBatFile")).StatusCode);
        File.WriteAllText(Path.Combine(OfflineFolder(), "lansara_ip_installation_config.bat"), "@echo ip");
        Assert.Equal("@echo ip", await anonymous.GetStringAsync("api/Deploys/ipDeploymentBatFile"));

        // The online installer is fetched from the vendor's download host, which does not resolve here.
        var online = await client.GetAsync("api/Deploys/createOnlineInstaller?hostAndPort=127.0.0.1:7500&language=en");
        Assert.False(online.IsSuccessStatusCode);
    }

    [Theory]
    [InlineData(ValvarelOperatingSystem.Ubuntu, HttpStatusCode.OK)]
    [InlineData(ValvarelOperatingSystem.Windows10, HttpStatusCode.NotFound)] // no .bat script in the folder
    [InlineData(ValvarelOperatingSystem.MacOS, HttpStatusCode.BadRequest)]
    public async Task InstallerScriptHasItsPlaceholdersFilled(ValvarelOperatingSystem operatingSystem, HttpStatusCode expected)
    {
        var client = await _server.SignInAsync();
        File.WriteAllText(Path.Combine(OfflineFolder(), "LansaRa_Installer.sh"), "TYPE=${AgentType}\r\nAPP=${AppName}\r\nGROUP=${GroupId}\r\nURL=${URL}\r\n");
        var groupId = Guid.NewGuid();
        var response = await client.GetAsync($"api/Deploys/English/{operatingSystem}/downloadInstallerScript?groupId={groupId}&host=http://10.0.0.5:7500");
        Assert.Equal(expected, response.StatusCode);
        if (expected == HttpStatusCode.OK)
        {
            Assert.Equal($"TYPE=4\nAPP=endpointsecurity\nGROUP={groupId}\nURL=http://10.0.0.5:7500\n", (await response.Content.ReadAsStringAsync()).TrimStart('\uFEFF'));
        }
    }

    [Fact]
    public async Task RemoteInstallationByIpStartsTheWindowsHelper()
    {
        var client = await _server.SignInAsync();
        // The program starts "<program folder>\RemoteInstallation.exe" (a Windows path); here a script
        // under that name records the arguments it is started with.
        var arguments = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var helper = _server.Folder + "\\RemoteInstallation.exe";
        File.WriteAllText(helper, $"#!/bin/sh\necho \"$@\" > {arguments}\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var started = await client.PostAsync("api/Deploys/remoteInstallationByIp", ConsoleServer.Json(new
        {
            remoteIpAddress = "10.0.0.99", userName = "administrator", password = "secret",
            operatingSystem = ValvarelOperatingSystem.Windows10, architecture = ArchitectureFlag.X64, language = Language.English
        }));
        Assert.True((bool)await ConsoleServer.ReadAsync(started));

        var line = await ConsoleServer.WaitFor(() => Task.FromResult(File.Exists(arguments) ? File.ReadAllText(arguments) : null), x => !string.IsNullOrEmpty(x));
        File.Delete(helper);
        File.Delete(arguments);
        var tasks = (JArray)(await ConsoleServer.ReadAsync(await client.GetAsync($"api/Tasks/{ServerTaskType.Deployment}/servertasks?draw=1&start=0&length=500")))["pagedRows"];
        var task = tasks.Single(x => line.Contains($"--serverTaskId {x["id"]}"));
        Assert.Equal((int)ServerTaskStatus.Started, (int)task["status"]);
        Assert.StartsWith("--computerName 10.0.0.99 --userName administrator --password secret --remoteAdminUrl", line);
        Assert.EndsWith("--type Computer\n", line);
    }

    [Fact]
    public async Task MobileEnrolmentLinksAreListedEditedAndExpire()
    {
        var client = await _server.SignInAsync();
        var group = NewGroup("deploys-mobile");
        var created = await client.PostAsync("api/Deploys/newMobileRegisterLink", ConsoleServer.Json(new
        {
            name = "phones", assignedGroupId = group.Id, expirationTime = DateTime.UtcNow.AddDays(1)
        }));
        await ConsoleServer.ReadAsync(created);

        async Task<JToken> Listed() => ((JArray)(await ConsoleServer.ReadAsync(await client.GetAsync("api/Deploys/getRegisterMobileLinks?draw=1&start=0&length=500")))["pagedRows"])
            .FirstOrDefault(x => (Guid)x["assignedGroupId"] == group.Id);
        var link = await Listed();
        Assert.Equal("phones", (string)link["name"]);
        var enrol = "api/devices/registerMobile/" + ((string)link["link"]).Split("/mobileClient/")[1];

        // A device enrols through the link while it has not expired.
        using var anonymous = _server.Client();
        var enrolled = await ConsoleServer.ReadAsync(await anonymous.GetAsync(enrol));
        Assert.Equal(group.Id.ToString(), (string)enrolled["groupId"]);

        link["name"] = "expired phones";
        link["expirationTime"] = DateTime.UtcNow.AddMinutes(-1);
        await ConsoleServer.ReadAsync(await client.PutAsync($"api/Deploys/{link["id"]}/updateMobileRegisterLink", ConsoleServer.Json(link)));
        Assert.Equal("expired phones", (string)(await Listed())["name"]);
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync(enrol)).StatusCode);

        await ConsoleServer.ReadAsync(await client.DeleteAsync($"api/Deploys/{link["id"]}/mobileRegisterLink"));
        Assert.Null(await Listed());
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"api/Deploys/{link["id"]}/mobileRegisterLink")).StatusCode);

        // A link for a group that does not exist is refused.
        var refused = await client.PostAsync("api/Deploys/newMobileRegisterLink", ConsoleServer.Json(new { name = "none", assignedGroupId = Guid.NewGuid(), expirationTime = DateTime.UtcNow.AddDays(1) }));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("groupNotFound", await refused.Content.ReadAsStringAsync());
    }
}
