using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240705104307_UpdateValvarelServersTable")]
    public partial class UpdateValvarelServersTable : Migration
    {
    }
}
