/*
 * Merges four separate URL, file, Windows process and Linux process blacklist tables into one
 * IoCList table and points the device and group black/whitelist link rows at it. Up first adds a
 * nullable IoCListItemId column to both link tables and creates IoCList with its user key, indexes
 * and foreign keys. It then copies each source table into IoCList with raw SQL, tagging each row
 * with a fixed IoCType number, and backfills IoCListItemId from the old per-kind entry columns. Up
 * drops none of the old tables or entry columns. Down removes only what Up added, in reverse
 * dependency order, and copies no data back.
 */
#nullable disable

using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240711090255_IoCList")]
    public partial class IoCList : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing link rows stay valid before the backfill; a row with none of
            // the four old entry ids set keeps null.
            migrationBuilder.AddColumn<Guid>(
                name: "IoCListItemId",
                table: "GroupBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "IoCListItemId",
                table: "DeviceBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            // The columns are the union of all four sources, and a source with no matching field
            // leaves it null. Size is not nullable, so the copy statements pass 0 for the sources
            // that have no size.
            migrationBuilder.CreateTable(
                name: "IoCList",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsDisabled = table.Column<bool>(type: "bit", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IoCType = table.Column<int>(type: "int", nullable: false),
                    Fingerprint = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Url = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Process = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    Pattern = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Level = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IoCList", x => x.Id);
                    // UserId is nullable, and no delete behaviour is given for this key.
                    table.ForeignKey(
                        name: "FK_IoCList_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_IoCListItemId",
                table: "GroupBlackAndWhitelist",
                column: "IoCListItemId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_IoCListItemId",
                table: "DeviceBlackAndWhitelist",
                column: "IoCListItemId");

            migrationBuilder.CreateIndex(
                name: "IX_IoCList_UserId",
                table: "IoCList",
                column: "UserId");

            // These keys are added before the copy, which is safe because every IoCListItemId is
            // still null here. The later updates satisfy them only because IoCList rows keep the
            // Ids of their source rows.
            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_IoCList_IoCListItemId",
                table: "DeviceBlackAndWhitelist",
                column: "IoCListItemId",
                principalTable: "IoCList",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_IoCList_IoCListItemId",
                table: "GroupBlackAndWhitelist",
                column: "IoCListItemId",
                principalTable: "IoCList",
                principalColumn: "Id");

            // Ids are copied unchanged, so the entry ids already stored in the link tables can be
            // reused directly as IoCListItemId. Ids must therefore be unique across all four
            // source tables, or a later insert breaks PK_IoCList and fails. The literal in the
            // IoCType position records the source: 3 for these URL rows.
            migrationBuilder.Sql("INSERT INTO IoCList (Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, IoCType, Size, Url) SELECT Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, 3, 0, Url FROM UrlBlacklist");
            // Only file rows carry Fingerprint, Size and Pattern, and they are tagged with IoCType
            // 1.
            migrationBuilder.Sql("INSERT INTO IoCList (Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, IoCType, Fingerprint, Size, Pattern) SELECT Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, 1, Fingerprint, Size, Pattern FROM FileBlacklist");
            // The WindowsProcess value goes into the shared Process column, tagged with IoCType 5.
            migrationBuilder.Sql("INSERT INTO IoCList (Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, IoCType, Size, Process) SELECT Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, 5, 0, WindowsProcess FROM WindowsProcessBlacklist");
            // LinuxProcess also lands in Process and is told apart from Windows rows only by
            // IoCType 6.
            migrationBuilder.Sql("INSERT INTO IoCList (Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, IoCType, Size, Process) SELECT Id, CreationTime, CreatedByUserId, ModificationTime, ModifedByUserId, IsDisabled, UserId, Description, 6, 0, LinuxProcess FROM LinuxProcessBlacklist");

            // The four updates run in order file, URL, Windows, Linux, so a row with several old
            // ids set ends up with the last one. For example, a row with both FileBlacklistEntryId
            // and UrlBlacklistEntryId set keeps the URL id.
            migrationBuilder.Sql("UPDATE DeviceBlackAndWhitelist SET IoCListItemId=FileBlacklistEntryId WHERE FileBlacklistEntryId IS NOT NULL");
            migrationBuilder.Sql("UPDATE DeviceBlackAndWhitelist SET IoCListItemId=UrlBlacklistEntryId WHERE UrlBlacklistEntryId IS NOT NULL");
            migrationBuilder.Sql("UPDATE DeviceBlackAndWhitelist SET IoCListItemId=WindowsProcessBlacklistEntryId WHERE WindowsProcessBlacklistEntryId IS NOT NULL");
            migrationBuilder.Sql("UPDATE DeviceBlackAndWhitelist SET IoCListItemId=LinuxProcessBlacklistEntryId WHERE LinuxProcessBlacklistEntryId IS NOT NULL");

            // Same backfill and same last-one-wins order for group link rows.
            migrationBuilder.Sql("UPDATE GroupBlackAndWhitelist SET IoCListItemId=FileBlacklistEntryId WHERE FileBlacklistEntryId IS NOT NULL");
            migrationBuilder.Sql("UPDATE GroupBlackAndWhitelist SET IoCListItemId=UrlBlacklistEntryId WHERE UrlBlacklistEntryId IS NOT NULL");
            migrationBuilder.Sql("UPDATE GroupBlackAndWhitelist SET IoCListItemId=WindowsProcessBlacklistEntryId WHERE WindowsProcessBlacklistEntryId IS NOT NULL");
            migrationBuilder.Sql("UPDATE GroupBlackAndWhitelist SET IoCListItemId=LinuxProcessBlacklistEntryId WHERE LinuxProcessBlacklistEntryId IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys into IoCList go first, because the table cannot be dropped while
            // link rows still reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_IoCList_IoCListItemId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_IoCList_IoCListItemId",
                table: "GroupBlackAndWhitelist");

            // Dropping the table discards every copied row.
            migrationBuilder.DropTable(
                name: "IoCList");

            // The indexes are removed before their columns, since a column cannot be dropped while
            // an index still covers it.
            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_IoCListItemId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_IoCListItemId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "IoCListItemId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "IoCListItemId",
                table: "DeviceBlackAndWhitelist");
        }
    }
}
