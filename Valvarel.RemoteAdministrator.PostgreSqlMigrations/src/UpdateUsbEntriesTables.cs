/*
 * An Entity Framework Core migration that adds a required integer ControlType column to the
 * UsbEntries and UsbBlacklistEntries tables and reverses that change. Up adds the column to both
 * tables, and Down drops it from the same two tables.
 */
#nullable disable

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20231114145537_UpdateUsbEntriesTables")]
    public partial class UpdateUsbEntriesTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of 0 is what every existing row receives
            // when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "ControlType",
                table: "UsbEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "ControlType",
                table: "UsbBlacklistEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any ControlType values stored since Up ran, so they
            // cannot be recovered by running Up again.
            migrationBuilder.DropColumn(
                name: "ControlType",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "ControlType",
                table: "UsbBlacklistEntries");
        }
    }
}
