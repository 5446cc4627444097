/*
 * Adds nullable Model and Vendor text columns to the UsbEntries table, and Down drops them again
 * to reverse Up. The attributes tie this migration to ValvarelDbContext, and its timestamped id
 * sets where it falls in migration order.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220618114040_UsbVendorAndModel")]
    public partial class UsbVendorAndModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows get NULL and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "Model",
                table: "UsbEntries",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Vendor",
                table: "UsbEntries",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any Model and Vendor values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "Model",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "Vendor",
                table: "UsbEntries");
        }
    }
}
