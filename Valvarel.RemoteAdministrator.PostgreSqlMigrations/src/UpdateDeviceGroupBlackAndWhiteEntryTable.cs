/*
 * Removes the four blacklist tables for files, Linux processes, URLs and Windows processes from a
 * PostgreSQL schema through EF Core. It also removes the nullable link columns, indexes and
 * foreign keys by which DeviceBlackAndWhitelist and GroupBlackAndWhitelist rows pointed at those
 * tables. Up works in a fixed order: the eight foreign keys first, then the four tables, then the
 * eight indexes and finally the eight columns, so each step clears what the next would trip over.
 * Down rebuilds the same objects in the reverse order of their dependencies. The DbContext and
 * Migration attributes bind the class to ValvarelDbContext and give the migration id that EF Core
 * records in its history table and sorts migrations by.
 */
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
            // Foreign keys go first because PostgreSQL will not drop a table that another table's
            // key still references. If these eight drops came after the DropTable calls below,
            // those calls would fail.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // The name is exactly 63 characters, PostgreSQL's identifier limit, and ends in a
            // tilde where EF Core cut it short. The drop only finds the key if this truncated form
            // is given verbatim.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessB~",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // The same 63-character truncation applies here as to the Linux key above, and Down
            // adds the key back under this same name.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProc~",
                table: "DeviceBlackAndWhitelist");

            // The same four keys are now dropped from GroupBlackAndWhitelist, which carries the
            // same four link columns as the device table and is handled in parallel.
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

            // Dropping the tables deletes every blacklist entry they hold; nothing in this
            // migration copies those rows anywhere before they go.
            migrationBuilder.DropTable(
                name: "FileBlacklist");

            migrationBuilder.DropTable(
                name: "LinuxProcessBlacklist");

            migrationBuilder.DropTable(
                name: "UrlBlacklist");

            // Each of the four tables also had its own key to Users on UserId, plus an index on
            // that column. Both go away with the table, so no separate drop is needed for them.
            migrationBuilder.DropTable(
                name: "WindowsProcessBlacklist");

            // Indexes on the link columns are dropped before the columns themselves. PostgreSQL
            // removes an index automatically when its column is dropped, so a DropIndex placed
            // after the DropColumn would fail on an index that no longer exists.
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

            // The same four index drops are repeated for the device table, under the IX_ names
            // that Down recreates.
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

            // With keys and indexes gone, the columns can be removed, and any entry ids they still
            // held are lost with them.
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

            // The device columns go last; after this step neither link table has a column tied to
            // the removed blacklists.
            migrationBuilder.DropColumn(
                name: "FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // This is the last of the eight column drops; their order among themselves is free,
            // since none depends on another.
            migrationBuilder.DropColumn(
                name: "WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The exact inverse of Up: the link columns, their indexes, the four blacklist tables
            // and then the keys, under the same names. The rows dropped by Up are not brought back.
            migrationBuilder.AddColumn<Guid>(
                name: "WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            // All eight link columns come back as nullable uuid. Rows already in both tables
            // therefore get NULL, which the foreign keys added at the end accept without needing
            // any matching blacklist row.
            migrationBuilder.AddColumn<Guid>(
                name: "UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            // The group table gets the same four nullable columns in the same order as the device
            // table.
            migrationBuilder.AddColumn<Guid>(
                name: "WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            // The link-column indexes can be built now, before the blacklist tables exist, because
            // they only touch columns of the two existing tables.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "UrlBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "FileBlacklistEntryId");

            // These names must match the ones Up drops, so that running Up again finds every
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "UrlBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "FileBlacklistEntryId");

            // The four blacklist tables share the same audit and ownership columns and differ only
            // in their payload columns. CreationTime, ModificationTime and IsDisabled are NOT NULL
            // with no default, so every inserted row must supply them.
            migrationBuilder.CreateTable(
                name: "WindowsProcessBlacklist",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDisabled = table.Column<bool>(type: "boolean", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    WindowsProcess = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the uuid primary key that the link columns point at once the keys at
                    // the end are added.
                    table.PrimaryKey("PK_WindowsProcessBlacklist", x => x.Id);
                    // No onDelete is given, so EF Core's default of no action applies. Deleting a
                    // Users row that still owns a WindowsProcessBlacklist entry is rejected rather
                    // than cascaded.
                    table.ForeignKey(
                        name: "FK_WindowsProcessBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // PostgreSQL does not index foreign-key columns on its own, so the index on UserId is
            // created explicitly; each of the other three tables gets one the same way.
            migrationBuilder.CreateIndex(
                name: "IX_WindowsProcessBlacklist_UserId",
                table: "WindowsProcessBlacklist",
                column: "UserId");

            // This table has the same shape as WindowsProcessBlacklist, with Url as its payload
            // column.
            migrationBuilder.CreateTable(
                name: "UrlBlacklist",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDisabled = table.Column<bool>(type: "boolean", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Url = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UrlBlacklist", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UrlBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_UrlBlacklist_UserId",
                table: "UrlBlacklist",
                column: "UserId");

            // This table has the same shape again, with LinuxProcess as its payload column.
            migrationBuilder.CreateTable(
                name: "LinuxProcessBlacklist",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDisabled = table.Column<bool>(type: "boolean", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    LinuxProcess = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LinuxProcessBlacklist", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LinuxProcessBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_LinuxProcessBlacklist_UserId",
                table: "LinuxProcessBlacklist",
                column: "UserId");

            // FileBlacklist carries three payload columns: nullable Pattern and Fingerprint text,
            // and Size, a NOT NULL 64-bit bigint with no default.
            migrationBuilder.CreateTable(
                name: "FileBlacklist",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDisabled = table.Column<bool>(type: "boolean", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Pattern = table.Column<string>(type: "text", nullable: true),
                    Fingerprint = table.Column<string>(type: "text", nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileBlacklist", x => x.Id);
                    // This is the same kind of Users key as on the other three tables, with the
                    // same no-action delete rule.
                    table.ForeignKey(
                        name: "FK_FileBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_FileBlacklist_UserId",
                table: "FileBlacklist",
                column: "UserId");

            // The link keys come last because each needs both its column and its principal table.
            // Adding one before the matching CreateTable above would fail on a missing table.
            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_WindowsProcessBlacklist_WindowsProce~",
                table: "GroupBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId",
                principalTable: "WindowsProcessBlacklist",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "UrlBlacklistEntryId",
                principalTable: "UrlBlacklist",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBl~",
                table: "GroupBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId",
                principalTable: "LinuxProcessBlacklist",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "FileBlacklistEntryId",
                principalTable: "FileBlacklist",
                principalColumn: "Id");

            // The device keys mirror the group ones. Since every link value is NULL at this point,
            // PostgreSQL checks each new key against the existing rows without finding a
            // violation.
            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProc~",
                table: "DeviceBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId",
                principalTable: "WindowsProcessBlacklist",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "UrlBlacklistEntryId",
                principalTable: "UrlBlacklist",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessB~",
                table: "DeviceBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId",
                principalTable: "LinuxProcessBlacklist",
                principalColumn: "Id");

            // This restores the last key. Like the others it has no onDelete, so a blacklist entry
            // still referenced by a device or group row cannot be deleted until that link is
            // cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "FileBlacklistEntryId",
                principalTable: "FileBlacklist",
                principalColumn: "Id");
        }
    }
}
