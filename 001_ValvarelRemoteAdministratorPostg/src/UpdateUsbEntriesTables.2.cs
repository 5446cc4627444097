using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20231114145537_UpdateUsbEntriesTables")]
    public partial class UpdateUsbEntriesTables : Migration
    {
    }
}
