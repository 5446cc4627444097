#nullable disable

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240711102153_UpdateDeviceGroupBlackAndWhiteEntryTable")]
    public partial class UpdateDeviceGroupBlackAndWhiteEntryTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first because a referenced table cannot be dropped while a
            // constraint still points at it. All eight links into the four blocklist tables must
            // go before the DropTable steps below.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            // Dropping these tables deletes every row in them, and Up gives no way to copy those
            // entries anywhere else. Only the Up direction is shown here, so bringing the tables
            // back means recreating them, and their old rows stay lost.
            migrationBuilder.DropTable(
                name: "FileBlacklist");

            migrationBuilder.DropTable(
                name: "LinuxProcessBlacklist");

            migrationBuilder.DropTable(
                name: "UrlBlacklist");

            migrationBuilder.DropTable(
                name: "WindowsProcessBlacklist");

            // Each index is dropped before its column. Some providers refuse to drop a column that
            // an index still covers. These index names follow the IX_Table_Column convention, so
            // renaming a column in the model without updating them here breaks the migration.
            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // The group table loses its four link columns in the same order as the device table
            // below. Any existing values in these columns are discarded with them.
            migrationBuilder.DropColumn(
                name: "FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            // After this step neither allow/block list table references the removed blocklists, so
            // every operation that depended on the dropped tables has run.
            migrationBuilder.DropColumn(
                name: "FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");
        }
    }
}
