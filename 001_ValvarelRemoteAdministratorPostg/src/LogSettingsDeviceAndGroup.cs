#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable SA1507 // Code should not contain multiple blank lines in a row

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    using Valvarel.RemoteAdministrator.Models;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240718064120_LogSettingsDeviceAndGroup")]
    public partial class LogSettingsDeviceAndGroup : Migration
    {
    }
}
