using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240711102537_UpdateDeviceGroupBlackAndWhiteEntryTable")]
    public partial class UpdateDeviceGroupBlackAndWhiteEntryTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first because PostgreSQL refuses to drop a table that other
            // tables still reference. Moving the DropTable calls above this block would fail while
            // these constraints exist.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // The "~" ending is part of the real constraint name. PostgreSQL caps identifiers at
            // 63 characters, and Npgsql shortens longer generated names this way. The exact
            // truncated text must be used, or the drop fails because no constraint matches.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessB~",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProc~",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBl~",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_WindowsProcessBlacklist_WindowsProce~",
                table: "GroupBlackAndWhitelist");

            // Dropping these tables deletes every row in them. Entries in the allow/block lists
            // that pointed here keep their own rows and lose only the link columns removed below.
            migrationBuilder.DropTable(
                name: "FileBlacklist");

            migrationBuilder.DropTable(
                name: "LinuxProcessBlacklist");

            migrationBuilder.DropTable(
                name: "UrlBlacklist");

            migrationBuilder.DropTable(
                name: "WindowsProcessBlacklist");

            // Indexes are dropped before their columns. PostgreSQL removes an index together with
            // its column, so a DropIndex placed after the DropColumn would fail because the index
            // no longer exists.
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

            // These link columns go last, after their constraints and indexes are gone. The group
            // table is cleared before the device table, but the two tables do not depend on each
            // other, so that order is not required.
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
