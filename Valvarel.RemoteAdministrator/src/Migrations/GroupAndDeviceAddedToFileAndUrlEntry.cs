/*
 * Adds two link tables to the schema, one that ties a device and one that ties a group to file and
 * URL blacklist and whitelist entries. Both tables get the same column set: a Guid key, audit
 * timestamps and user ids, a required owner id, and four nullable entry ids. Each owner foreign
 * key cascades on delete, while each entry foreign key restricts it. Up creates both tables with
 * their keys first and then adds one non-unique index per foreign key column. The Devices, Groups,
 * FileBlacklist, FileWhitelist, UrlBlacklist and UrlWhitelist tables must already exist, or
 * creating the foreign keys fails.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20201105072442_GroupAndDeviceAddedToFileAndUrlEntry")]
    public partial class GroupAndDeviceAddedToFileAndUrlEntry : Migration
    {
        /// <summary>
        /// Runs as one forward step: the two CreateTable calls come before the ten CreateIndex
        /// calls, because each index names a table that must already exist.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All four entry columns are nullable, and no constraint here limits how many are set,
            // so one row may point at none, one or several entries at once. CreatedById and
            // ModifiedById get no foreign key, so they are plain Guid values that the database
            // does not check.
            migrationBuilder.CreateTable(
                name: "DeviceBlackAndWhitelist",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    CreatedById = table.Column<Guid>(nullable: true),
                    ModifiedAt = table.Column<DateTime>(nullable: false),
                    ModifiedById = table.Column<Guid>(nullable: true),
                    DeviceId = table.Column<Guid>(nullable: false),
                    FileWhitelistEntryId = table.Column<Guid>(nullable: true),
                    UrlWhitelistEntryId = table.Column<Guid>(nullable: true),
                    FileBlacklistEntryId = table.Column<Guid>(nullable: true),
                    UrlBlacklistEntryId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is a client-supplied Guid with no default value, so every insert must
                    // provide it.
                    table.PrimaryKey("PK_DeviceBlackAndWhitelist", x => x.Id);
                    // Cascade means deleting a device also deletes all of its link rows, so a
                    // device can be removed without first clearing its list assignments.
                    table.ForeignKey(
                        name: "FK_DeviceBlackAndWhitelist_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade,
                        onUpdate: ReferentialAction.NoAction);
                    // Restrict means a FileBlacklist row cannot be deleted while any device link
                    // still points at it; those links must be removed or set to null first.
                    table.ForeignKey(
                        name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                        column: x => x.FileBlacklistEntryId,
                        principalTable: "FileBlacklist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // Same Restrict rule as the file blacklist key: a referenced FileWhitelist row
                    // blocks its own deletion.
                    table.ForeignKey(
                        name: "FK_DeviceBlackAndWhitelist_FileWhitelist_FileWhitelistEntryId",
                        column: x => x.FileWhitelistEntryId,
                        principalTable: "FileWhitelist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // Restrict again: a UrlBlacklist entry that is still linked to a device cannot
                    // be deleted.
                    table.ForeignKey(
                        name: "FK_DeviceBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                        column: x => x.UrlBlacklistEntryId,
                        principalTable: "UrlBlacklist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // Restrict again: a linked UrlWhitelist entry cannot be deleted until its
                    // device links are gone.
                    table.ForeignKey(
                        name: "FK_DeviceBlackAndWhitelist_UrlWhitelist_UrlWhitelistEntryId",
                        column: x => x.UrlWhitelistEntryId,
                        principalTable: "UrlWhitelist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                });

            // Mirrors the device table column for column, with GroupId in place of DeviceId, so
            // code that reads one table can read the other by swapping only the owner column.
            migrationBuilder.CreateTable(
                name: "GroupBlackAndWhitelist",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedAt = table.Column<DateTime>(nullable: false),
                    CreatedById = table.Column<Guid>(nullable: true),
                    ModifiedAt = table.Column<DateTime>(nullable: false),
                    ModifiedById = table.Column<Guid>(nullable: true),
                    GroupId = table.Column<Guid>(nullable: false),
                    FileWhitelistEntryId = table.Column<Guid>(nullable: true),
                    UrlWhitelistEntryId = table.Column<Guid>(nullable: true),
                    FileBlacklistEntryId = table.Column<Guid>(nullable: true),
                    UrlBlacklistEntryId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    // As in the device table, the Guid key has no database default.
                    table.PrimaryKey("PK_GroupBlackAndWhitelist", x => x.Id);
                    // Deleting a file blacklist entry fails while either a group link or a device
                    // link references it, because both link tables restrict that delete.
                    table.ForeignKey(
                        name: "FK_GroupBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                        column: x => x.FileBlacklistEntryId,
                        principalTable: "FileBlacklist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    table.ForeignKey(
                        name: "FK_GroupBlackAndWhitelist_FileWhitelist_FileWhitelistEntryId",
                        column: x => x.FileWhitelistEntryId,
                        principalTable: "FileWhitelist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // Cascade here means removing a group removes its link rows, while the list
                    // entries they point at stay in place.
                    table.ForeignKey(
                        name: "FK_GroupBlackAndWhitelist_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade,
                        onUpdate: ReferentialAction.NoAction);
                    table.ForeignKey(
                        name: "FK_GroupBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                        column: x => x.UrlBlacklistEntryId,
                        principalTable: "UrlBlacklist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // The fourth entry key uses Restrict like the other three, so only the owner
                    // keys (device or group) cascade.
                    table.ForeignKey(
                        name: "FK_GroupBlackAndWhitelist_UrlWhitelist_UrlWhitelistEntryId",
                        column: x => x.UrlWhitelistEntryId,
                        principalTable: "UrlWhitelist",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                });

            // Each foreign key column gets its own single-column index, which speeds up lookups by
            // owner and the Restrict checks that run when an entry is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_DeviceId",
                table: "DeviceBlackAndWhitelist",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "FileBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_FileWhitelistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "FileWhitelistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "UrlBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_UrlWhitelistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "UrlWhitelistEntryId");

            // The indexes are not unique, so the same entry can be linked to many groups, and a
            // group can link the same entry more than once.
            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "FileBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_FileWhitelistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "FileWhitelistEntryId");

            // This index backs the most common lookup, fetching all list links for one group, and
            // also serves the cascade delete from Groups.
            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_GroupId",
                table: "GroupBlackAndWhitelist",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "UrlBlacklistEntryId");

            // Last index; after it every foreign key column in both new tables is indexed.
            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_UrlWhitelistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "UrlWhitelistEntryId");
        }
    }
}
