/*
 * Creates a shared table of path and extension exclusion entries and two link tables that attach
 * those entries to devices and to groups. The entries table comes first because both link tables
 * point to it by foreign key, and a referenced table must exist before a constraint can name it.
 * Each link row joins one entry to one device or one group, and deleting either parent cascades to
 * that link row. Indexes on the foreign key columns are added last.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20201106072824_GroupAndDeviceAddedToExcludedItem")]
    public partial class GroupAndDeviceAddedToExcludedItem : Migration
    {
        /// <summary>
        /// Runs when the migration is applied, in this order: the entries table, the two link
        /// tables, then the indexes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Path and Extentions are both nullable, so the database accepts an entry with only a
            // path, only extensions, or neither; any rule needing one of them must live in
            // application code.
            migrationBuilder.CreateTable(
                name: "ExcludePathAndExtensions",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedDateTime = table.Column<DateTime>(nullable: false),
                    CreatedUserId = table.Column<Guid>(nullable: true),
                    LastModifiedDateTime = table.Column<DateTime>(nullable: false),
                    LastModifierUserId = table.Column<Guid>(nullable: true),
                    Path = table.Column<string>(nullable: true),
                    Extentions = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // No default value is declared for Id, so each insert has to supply the Guid
                    // itself.
                    table.PrimaryKey("PK_ExcludePathAndExtensions", x => x.Id);
                });

            // The key is its own Guid Id, not the pair of DeviceId and ExcludePathAndExtensionId,
            // so the same device and entry can be linked by more than one row.
            migrationBuilder.CreateTable(
                name: "DeviceExcludedItemList",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedDateTime = table.Column<DateTime>(nullable: false),
                    CreatedUserId = table.Column<Guid>(nullable: true),
                    LastModifiedDateTime = table.Column<DateTime>(nullable: false),
                    LastModifierUserId = table.Column<Guid>(nullable: true),
                    DeviceId = table.Column<Guid>(nullable: false),
                    ExcludePathAndExtensionId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceExcludedItemList", x => x.Id);
                    // Deleting a device removes its link rows but leaves the shared entry in place
                    // for other devices and groups.
                    table.ForeignKey(
                        name: "FK_DeviceExcludedItemList_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an entry removes every device link that uses it.
                    table.ForeignKey(
                        name: "FK_DeviceExcludedItemList_ExcludePathAndExtensions_ExcludePathAndExtensionId",
                        column: x => x.ExcludePathAndExtensionId,
                        principalTable: "ExcludePathAndExtensions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Has the same shape as the device link table, with GroupId in place of DeviceId.
            migrationBuilder.CreateTable(
                name: "GroupExcludedItemList",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedDateTime = table.Column<DateTime>(nullable: false),
                    CreatedUserId = table.Column<Guid>(nullable: true),
                    LastModifiedDateTime = table.Column<DateTime>(nullable: false),
                    LastModifierUserId = table.Column<Guid>(nullable: true),
                    GroupId = table.Column<Guid>(nullable: false),
                    ExcludePathAndExtensionId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupExcludedItemList", x => x.Id);
                    // Deleting an entry also removes every group link that uses it, so one delete
                    // can clear rows in both link tables.
                    table.ForeignKey(
                        name: "FK_GroupExcludedItemList_ExcludePathAndExtensions_ExcludePathAndExtensionId",
                        column: x => x.ExcludePathAndExtensionId,
                        principalTable: "ExcludePathAndExtensions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a group removes only its link rows; the entries stay.
                    table.ForeignKey(
                        name: "FK_GroupExcludedItemList_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes are not unique. They speed up finding links by device or by entry,
            // including the row lookups a cascading delete makes.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceExcludedItemList_DeviceId",
                table: "DeviceExcludedItemList",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceExcludedItemList_ExcludePathAndExtensionId",
                table: "DeviceExcludedItemList",
                column: "ExcludePathAndExtensionId");

            // These indexes do the same for the group link table's two foreign key columns.
            migrationBuilder.CreateIndex(
                name: "IX_GroupExcludedItemList_ExcludePathAndExtensionId",
                table: "GroupExcludedItemList",
                column: "ExcludePathAndExtensionId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupExcludedItemList_GroupId",
                table: "GroupExcludedItemList",
                column: "GroupId");
        }
    }
}
