using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Controls;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Syslog export (SyslogHelper) and the directory client that the LDAP group sync and LDAP
/// sign-in use.
/// </summary>
public class LdapAndSyslogTests
{
    [Fact]
    public async Task NotificationReachesSyslogServerOverUdpAsRfc5424()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var server = new ValvarelServer
        {
            Type = ValvarelServerType.SyslogServer,
            Host = "127.0.0.1",
            Port = ((IPEndPoint)listener.Client.LocalEndPoint).Port,
            SyslogTransportType = SyslogTransportType.UDP,
            SeverityType = SeverityType.Warning,
            LogsFormatType = ExportedLogsFormat.JSON
        };

        SyslogHelper.sendNotification(new NotificationSetting { Message = "Disk almost full" }, server, "console-01");

        var received = await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var text = Encoding.UTF8.GetString(received.Buffer);

        // <PRI>1 TIMESTAMP HOST APP PROCID MSGID SD BOM MSG: user-level facility (1) * 8 + Warning (4).
        var fields = text.Split(' ', 8);
        Assert.Equal("<12>1", fields[0]);
        Assert.True(DateTimeOffset.TryParse(fields[1], out var sent) && Math.Abs((DateTimeOffset.UtcNow - sent).TotalMinutes) < 5, fields[1]);
        Assert.Equal(new[] { "console-01", "LansaRaSecurityCenter", "-", "Warning", "-" }, fields[2..7]);
        Assert.Equal("\uFEFF{\"Notification\":\"Disk almost full\"}", fields[7]);
    }

    [Fact]
    public void LdapServerThatDoesNotAnswerIsAConnectError()
    {
        using var connection = new LdapConnection { SecureSocketLayer = false };

        var error = Assert.Throws<LdapException>(() => connection.Connect("127.0.0.1", TestDatabase.FreePort()));

        // GroupsController turns exactly this message into its "LdapConnectionError" answer.
        Assert.Equal("Connect Error", error.Message);
        Assert.False(connection.Connected);
    }

    /// <summary>
    /// Against Debian's slapd, started here on a throwaway configuration: bind as GroupsController
    /// and AuthorizationController do, and the sorted virtual-list-view page that
    /// GroupHelper.LdapSync reads.
    /// </summary>
    [Fact]
    public async Task BindAndSortedVirtualListSearchAgainstSlapd()
    {
        var dir = Directory.CreateTempSubdirectory("slapd-test-").FullName;
        var port = TestDatabase.FreePort();
        Process slapd = null;
        try
        {
            var data = new StringBuilder("dn: ou=pcs,dc=valvarel,dc=test\nobjectClass: organizationalUnit\nou: pcs\n\n");
            foreach (var cn in new[] { "pc3", "pc1", "pc2" })
            {
                data.Append($"dn: cn={cn},ou=pcs,dc=valvarel,dc=test\nobjectClass: device\ncn: {cn}\n\n");
            }
            slapd = StartSlapd(dir, port, "", data.ToString());
            var connection = new LdapConnection { SecureSocketLayer = false };
            for (var i = 0; !connection.Connected; i++)
            {
                try { connection.Connect("127.0.0.1", port); }
                catch (LdapException) when (i < 100) { await Task.Delay(100); }
            }

            using (var wrong = new LdapConnection())
            {
                wrong.Connect("127.0.0.1", port);
                Assert.Equal(49, Assert.Throws<LdapException>(() => wrong.Bind("cn=admin,dc=valvarel,dc=test", "wrong")).ResultCode);
            }

            connection.Bind(LdapConnection.LdapV3, "cn=admin,dc=valvarel,dc=test", "secret");
            var constraint = connection.SearchConstraints;
            constraint.SetControls(new LdapControl[] { new LdapVirtualListControl(1, 0, 1, 0), new LdapSortControl(new[] { new LdapSortKey("cn:caseIgnoreOrderingMatch") }, true) });
            connection.Constraints = constraint;

            var results = connection.Search("ou=pcs,dc=valvarel,dc=test", LdapConnection.ScopeSub, "(objectClass=device)", null, false);

            var names = new List<string>();
            while (results.HasMore())
            {
                names.Add(results.Next().GetAttributeSet().GetAttribute("CN").StringValue);
            }
            Assert.Equal(new[] { "pc1", "pc2" }, names);
            var vlv = Assert.Single(results.ResponseControls, x => x.Id == "2.16.840.1.113730.3.4.10");
            Assert.Equal(3, new LdapVirtualListResponse(vlv.Id, vlv.Critical, vlv.GetValue()).ContentCount);
            connection.Disconnect();
        }
        finally
        {
            slapd?.Kill(true);
            slapd?.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Debian's slapd on a throwaway configuration in dir, listening on 127.0.0.1:port: the core
    /// schema and the given schema lines, sorting and virtual list views on, and a database under
    /// dc=valvarel,dc=test (cn=admin, password "secret") holding its root and the ldif's entries.
    /// </summary>
    public static Process StartSlapd(string dir, int port, string schema, string ldif)
    {
        Directory.CreateDirectory(Path.Combine(dir, "db"));
        var config = Path.Combine(dir, "slapd.conf");
        File.WriteAllText(config, $"""
            include /etc/ldap/schema/core.schema
            {schema}
            pidfile {dir}/slapd.pid
            modulepath /usr/lib/ldap
            moduleload back_mdb
            moduleload sssvlv
            database mdb
            suffix "dc=valvarel,dc=test"
            rootdn "cn=admin,dc=valvarel,dc=test"
            rootpw secret
            directory {dir}/db
            overlay sssvlv
            """);
        var data = Path.Combine(dir, "data.ldif");
        File.WriteAllText(data, "dn: dc=valvarel,dc=test\nobjectClass: dcObject\nobjectClass: organization\ndc: valvarel\no: valvarel\n\n" + ldif);
        Process.Start("/usr/sbin/slapadd", new[] { "-f", config, "-l", data }).WaitForExit();
        return Process.Start("/usr/sbin/slapd", new[] { "-f", config, "-h", $"ldap://127.0.0.1:{port}/", "-d", "0" });
    }
}
