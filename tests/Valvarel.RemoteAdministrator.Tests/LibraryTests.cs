using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using Language = weltaRel.ExceptionHandler.Models.Language;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// The shared libraries (weltaRel.ExceptionHandler, Valvarel.RemoteAdministrator.Models,
/// Valvarel.RemoteAdministrator.Common) as the two programs use them at start.
/// </summary>
[Collection("ValvarelWebHost")]
public class LibraryTests
{
    private static Exception Thrown(Func<int> action)
    {
        try { action(); } catch (Exception e) { return e; }
        throw new InvalidOperationException("nothing thrown");
    }

    private const string plain = "Server=127.0.0.1;Port=5432;Database=valvarel;User Id=valvarel;Password=secret";

    internal static string InitWithPlainSettings() =>
        TestDatabase.InitWebHost(plain, new JObject { ["RedisHostAndPort"] = "127.0.0.1:6379" });

    [Fact]
    public void WebHostInitEncryptsPlainConnectionStringAndReadsItBack()
    {
        var path = InitWithPlainSettings();

        var stored = (string)JObject.Parse(File.ReadAllText(path))["ConnectionStrings"]["DefaultConnection"];
        Assert.NotEqual(plain, stored);
        Assert.DoesNotContain("secret", stored);
        Assert.Equal(plain, ValvarelWebHost.ConnectionString());
        Assert.Equal(Models.DatabaseType.PostgreSql, ValvarelWebHost.GetDatabaseType());
        Assert.Equal("valvarel", ValvarelWebHost.GetDatabaseName());

        // A second start reads the encrypted value back the same way.
        ValvarelWebHost.RefreshAppSettings();
        Assert.Equal(plain, ValvarelWebHost.ConnectionString());

        // The settings helper writes a new Redis address into the same file, keeping the rest.
        AppSettingsHelper.UpdateRedis("127.0.0.1:6380");
        ValvarelWebHost.RefreshAppSettings();
        Assert.Equal("127.0.0.1:6380", ValvarelWebHost.RedisHostAndPort());
        Assert.Equal(plain, ValvarelWebHost.ConnectionString());
    }

    [Fact]
    public void RemoteAndAgentSettingsAreReadFromTheirOwnFiles()
    {
        InitWithPlainSettings();
        File.WriteAllText(ValvarelWebHost.GetAppSettingsRemotePath(), "{\"Valvarel\":{\"Urls\":[\"http://127.0.0.1:7501\"]}}");
        File.WriteAllText(ValvarelWebHost.GetAppSettingsAgentPath(), "{\"Valvarel\":{\"AgentUrls\":[\"http://127.0.0.1:7500\"]}}");

        Assert.Equal("http://127.0.0.1:7501", AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(true).Valvarel.Urls[0]);
        Assert.Equal("http://127.0.0.1:7500", AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(false).Valvarel.AgentUrls[0]);
        // Neither file carries a certificate, so HTTPS stays off.
        Assert.False(CertificatesHelper.IsHttpsEnable());

        File.Delete(ValvarelWebHost.GetAppSettingsAgentPath());
        Assert.Null(AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(false));
        // The firewall rule is a Windows matter: elsewhere it must not stop the start.
        AppSettingsHelper.AddFirewallRule("LansaRaSecurityCenter", 7501, "TCP");
    }

    [Fact]
    public void ExceptionMessageGivesTextAndCodeOfTheChosenLanguage()
    {
        var exception = Thrown(() => throw new DivideByZeroException());

        Assert.Equal("Division operation error. CMRA-1014", exception.GetExceptionMessage(Language.English));
        Assert.StartsWith("Bölme işlemi hatası.", exception.GetExceptionMessage(Language.Turkish));
        // An exception type the tables don't know falls back to the general message.
        Assert.StartsWith("Error occurred.", Thrown(() => throw new TestOnlyException()).GetExceptionMessage(Language.English));
    }

    private class TestOnlyException : Exception
    {
    }

    [Fact]
    public void ReportFileNamesFollowTheReportType()
    {
        Assert.Equal("Threats_Last_30_Days", ServerTaskHelper.GenerateReportTypeName(Models.Language.English, Models.DataContracts.ReportType.ThreatsLast30Days));
        Assert.Equal("Deactivated_Users", ServerTaskHelper.GenerateReportTypeName(Models.Language.English, Models.DataContracts.ReportType.DeactivatedUsers));
    }
}
