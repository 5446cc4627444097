/*
 * Adds a required boolean IsLocalUser column to the PostgreSQL Users table in Up and drops it
 * again in Down, as an Entity Framework Core migration.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20230706132027_AddIsLocalUserForPolicy")]
    public partial class AddIsLocalUserForPolicy : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills every existing row, which a non-nullable column needs
            // when rows already exist.
            migrationBuilder.AddColumn<bool>(
                name: "IsLocalUser",
                table: "Users",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses its stored values, so running Up again resets every user
            // to false.
            migrationBuilder.DropColumn(
                name: "IsLocalUser",
                table: "Users");
        }
    }
}
