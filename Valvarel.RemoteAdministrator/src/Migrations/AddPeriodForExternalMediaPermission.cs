/*
 * EF Core migration that adds a required integer AuthorizationPeriod column to the
 * ExternalMediaPermissions table and removes it on rollback.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240806145427_AddPeriodForExternalMediaPermission")]
    public partial class AddPeriodForExternalMediaPermission : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows that already exist need a value; the default of
            // 0 fills them when the migration runs.
            migrationBuilder.AddColumn<int>(
                name: "AuthorizationPeriod",
                table: "ExternalMediaPermissions",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored period, so rolling back loses that data.
            migrationBuilder.DropColumn(
                name: "AuthorizationPeriod",
                table: "ExternalMediaPermissions");
        }
    }
}
