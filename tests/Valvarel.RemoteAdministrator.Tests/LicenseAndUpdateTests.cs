using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Stubs;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The licence check, the clock check and the stored server passwords, with the vendor's cloud
/// answered by its stand-in on 127.0.0.1 (named by Valvarel:UpdateUrl) and a database of their own.
/// </summary>
[Collection("ValvarelWebHost")]
public class LicenseAndUpdateTests : IDisposable
{
    private readonly TestDatabase _database = new("license_test");
    private readonly VendorCloud _cloud;

    public LicenseAndUpdateTests()
    {
        var port = TestDatabase.FreePort();
        _cloud = VendorCloud.Start(port);

        // The connection string is stored encrypted, as the program leaves it, so the file is read
        // as written.
        TestDatabase.InitWebHost(StringEncryptor.Encrypt(_database.Connection, "ENCRYPTION_KEY_PLACEHOLDER"),
            new JObject { ["UpdateUrl"] = $"http://127.0.0.1:{port}", ["PatchManagementUrl"] = $"http://127.0.0.1:{port}/" });
    }

    public void Dispose()
    {
        _cloud.Dispose();
        _database.Dispose();
    }

    [Fact]
    public async Task OnlineLicenceRefusedByTheLicenceServerIsMarkedNotValid()
    {
        using (var db = _database.Context())
        {
            db.Licenses.Add(new License
            {
                LicenseKey = "ONLINE-KEY", Name = "ONLINE-KEY", OfflineLicense = false, Status = LicenseStatus.Approved,
                UserCount = 10, ExpireTime = DateTime.UtcNow.AddYears(1)
            });
            db.SaveChanges();

            var checkedLicenses = await new SettingsHelper().ManageRemoteLicense(db);
            Assert.NotNull(checkedLicenses);
        }

        using var check = _database.Context();
        var license = check.Licenses.Single();
        Assert.Equal(LicenseStatus.Canceled, license.Status);
        // Nothing from the refused answer is copied onto the licence.
        Assert.Equal(10, license.UserCount);
    }

    [Fact]
    public async Task ClockCheckFindsTheServerTimeInStep()
    {
        // When NTP can't be reached the time comes from the update server (the stand-in here).
        Assert.False(await TimeHelper.CheckUtcTime());
    }

    [Fact]
    public void ServerPasswordWrittenAsTheConsoleStoresItIsReadBackWithPassKey()
    {
        // ValvarelServersController and DbInitializer store ValvarelServer.Password this way.
        var stored = StringEncryptor.Encrypt("Adm1n pass\"word", "ENCRYPTION_KEY_PLACEHOLDER");

        Assert.Equal("Adm1n pass\"word", StringEncryptor.Decrypt(stored, ValvarelWebHost.PassKey()));
    }
}
