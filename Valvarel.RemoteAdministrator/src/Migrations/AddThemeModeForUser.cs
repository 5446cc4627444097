/*
 * Adds a required integer ThemeMode column to the Users table when applied and removes it on
 * rollback, bound to ValvarelDbContext by the migration ID.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240624083346_AddThemeModeForUser")]
    public partial class AddThemeModeForUser : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 gives existing rows a value, which the non-nullable column needs.
            migrationBuilder.AddColumn<int>(
                name: "ThemeMode",
                table: "Users",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column and every stored theme value with it.
            migrationBuilder.DropColumn(
                name: "ThemeMode",
                table: "Users");
        }
    }
}
