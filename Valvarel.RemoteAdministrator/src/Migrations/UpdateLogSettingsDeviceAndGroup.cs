/*
 * Links the LogSettingsDeviceAndGroup table's DeviceId and GroupId columns to the Devices and
 * Groups tables as an Entity Framework Core migration. Up indexes each column and then adds a
 * foreign key from it to the matching table's Id. Down removes the same objects, keys first and
 * indexes after.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240718121630_UpdateLogSettingsDeviceAndGroup")]
    public partial class UpdateLogSettingsDeviceAndGroup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The indexes are built before the keys, so each foreign key column already has an
            // index for lookups and referential checks.
            migrationBuilder.CreateIndex(
                name: "IX_LogSettingsDeviceAndGroup_DeviceId",
                table: "LogSettingsDeviceAndGroup",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_LogSettingsDeviceAndGroup_GroupId",
                table: "LogSettingsDeviceAndGroup",
                column: "GroupId");

            // No onDelete is given, so the default NoAction applies: a Devices row still
            // referenced here cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Devices_DeviceId",
                table: "LogSettingsDeviceAndGroup",
                column: "DeviceId",
                principalTable: "Devices",
                principalColumn: "Id");

            // The Groups key uses the same NoAction default.
            migrationBuilder.AddForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Groups_GroupId",
                table: "LogSettingsDeviceAndGroup",
                column: "GroupId",
                principalTable: "Groups",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each key is dropped before its index, so no index is removed while a constraint
            // still uses that column.
            migrationBuilder.DropForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Devices_DeviceId",
                table: "LogSettingsDeviceAndGroup");

            migrationBuilder.DropForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Groups_GroupId",
                table: "LogSettingsDeviceAndGroup");

            // After both keys are gone, the indexes can be dropped in either order.
            migrationBuilder.DropIndex(
                name: "IX_LogSettingsDeviceAndGroup_DeviceId",
                table: "LogSettingsDeviceAndGroup");

            migrationBuilder.DropIndex(
                name: "IX_LogSettingsDeviceAndGroup_GroupId",
                table: "LogSettingsDeviceAndGroup");
        }
    }
}
