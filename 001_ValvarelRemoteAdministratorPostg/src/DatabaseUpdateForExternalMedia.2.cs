using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230828135610_DatabaseUpdateForExternalMedia")]
    public partial class DatabaseUpdateForExternalMedia : Migration
    {
    }
}
