/*
 * An EF Core migration that indexes the DeviceId and GroupId columns of LogSettingsDeviceAndGroup
 * and links them by foreign key to Devices and Groups. Up builds the indexes first and then the
 * constraints. Down removes the constraints and then the indexes, which returns the table to its
 * state before Up.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240718121837_UpdateLogSettingsDeviceAndGroup")]
    public partial class UpdateLogSettingsDeviceAndGroup : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The indexes let lookups by device or group, and the reference checks made when a
            // Device or Group row is deleted, avoid scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_LogSettingsDeviceAndGroup_DeviceId",
                table: "LogSettingsDeviceAndGroup",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_LogSettingsDeviceAndGroup_GroupId",
                table: "LogSettingsDeviceAndGroup",
                column: "GroupId");

            // Adding this key fails if any existing non-null DeviceId has no matching Devices.Id.
            // NoAction rejects deleting a device that rows here still reference, rather than
            // cascading.
            migrationBuilder.AddForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Devices_DeviceId",
                table: "LogSettingsDeviceAndGroup",
                column: "DeviceId",
                principalTable: "Devices",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Groups_GroupId",
                table: "LogSettingsDeviceAndGroup",
                column: "GroupId",
                principalTable: "Groups",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraints are dropped before the indexes, so teardown runs in the reverse
            // order of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Devices_DeviceId",
                table: "LogSettingsDeviceAndGroup");

            migrationBuilder.DropForeignKey(
                name: "FK_LogSettingsDeviceAndGroup_Groups_GroupId",
                table: "LogSettingsDeviceAndGroup");

            migrationBuilder.DropIndex(
                name: "IX_LogSettingsDeviceAndGroup_DeviceId",
                table: "LogSettingsDeviceAndGroup");

            migrationBuilder.DropIndex(
                name: "IX_LogSettingsDeviceAndGroup_GroupId",
                table: "LogSettingsDeviceAndGroup");
        }
    }
}
