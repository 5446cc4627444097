/*
 * Schema migration that adds a required integer MediaPermissionType column to UsbEntries in Up and
 * removes it in Down, so the two steps undo each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221025114543_AddedUsbMediaPermissionType")]
    public partial class AddedUsbMediaPermissionType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows are filled with 0, because the column is not nullable and needs a
            // value for each of them.
            migrationBuilder.AddColumn<int>(
                name: "MediaPermissionType",
                table: "UsbEntries",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored MediaPermissionType value.
            migrationBuilder.DropColumn(
                name: "MediaPermissionType",
                table: "UsbEntries");
        }
    }
}
