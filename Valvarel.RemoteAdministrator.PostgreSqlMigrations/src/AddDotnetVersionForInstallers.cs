/*
 * Entity Framework Core migration that adds a nullable text column, DotnetVersion, to the
 * Installers table when applied and drops it when rolled back.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240711144507_AddDotnetVersionForInstallers")]
    public partial class AddDotnetVersionForInstallers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Installers rows need no default and hold null
            // until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "DotnetVersion",
                table: "Installers",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values stored in this column.
            migrationBuilder.DropColumn(
                name: "DotnetVersion",
                table: "Installers");
        }
    }
}
