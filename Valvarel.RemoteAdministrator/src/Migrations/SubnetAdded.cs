/*
 * Adds a nullable string Subnet column to both the Groups and Agents tables when applied, and
 * drops both columns again when rolled back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Migration("20220607144642_SubnetAdded")]
    public partial class SubnetAdded : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows in both tables take null and need no default value when
            // the column is added.
            migrationBuilder.AddColumn<string>(
                name: "Subnet",
                table: "Groups",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Subnet",
                table: "Agents",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up; dropping the columns discards any Subnet values stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Subnet",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "Subnet",
                table: "Agents");
        }
    }
}
