/*
 * An Entity Framework Core migration for PostgreSQL that adds an integer AuthorizationPeriod
 * column to ExternalMediaPermissions when applied and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240806145729_AddPeriodForExternalMediaPermission")]
    public partial class AddPeriodForExternalMediaPermission : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value and receive the default 0
            // when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "AuthorizationPeriod",
                table: "ExternalMediaPermissions",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored period, and re-applying Up gives all rows 0 again
            // rather than their earlier values.
            migrationBuilder.DropColumn(
                name: "AuthorizationPeriod",
                table: "ExternalMediaPermissions");
        }
    }
}
