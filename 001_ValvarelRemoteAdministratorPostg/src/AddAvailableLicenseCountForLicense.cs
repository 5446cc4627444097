using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230503135933_AddAvailableLicenseCountForLicense")]
    public partial class AddAvailableLicenseCountForLicense : Migration
    {
    }
}
