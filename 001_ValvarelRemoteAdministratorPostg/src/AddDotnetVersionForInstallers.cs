using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    public partial class AddDotnetVersionForInstallers : Migration
    {

    }
}
