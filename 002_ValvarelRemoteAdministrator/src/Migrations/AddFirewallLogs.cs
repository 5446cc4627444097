using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250430062711_AddFirewallLogs")]
    public partial class AddFirewallLogs : Migration
    {
    }
}
