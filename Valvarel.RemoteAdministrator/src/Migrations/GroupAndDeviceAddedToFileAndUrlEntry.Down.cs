/*
 * Rolls the schema back by dropping the device-level and group-level black/whitelist tables.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class GroupAndDeviceAddedToFileAndUrlEntry : Migration
    {
        /// <summary>
        /// EF Core runs this when the database is reverted to a point before this migration.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DeviceBlackAndWhitelist");

            migrationBuilder.DropTable(
                name: "GroupBlackAndWhitelist");
        }
    }
}
