/*
 * Adds a Linux process blacklist table to the schema and links the existing group and device
 * black-and-whitelist tables to it, and can undo those changes. Up adds the link columns, creates
 * the new table with its user reference, indexes the link columns, and only then adds the foreign
 * keys, because they need the new table to exist. Down undoes these steps with the foreign keys
 * removed first.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable SA1503 // Braces should not be omitted
#pragma warning disable SA1601 // Partial elements should be documented

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221215120148_LinuxProcessBlacklistTableAdded")]
    public partial class LinuxProcessBlacklistTableAdded : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing group rows get null and need no default value;
            // null means the row points at no blacklist entry.
            migrationBuilder.AddColumn<Guid>(
                name: "LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                nullable: true);

            // Same nullable link column on the device table, so existing device rows also start
            // out pointing at no entry.
            migrationBuilder.AddColumn<Guid>(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                nullable: true);

            // Every column except Id, the two timestamps and Enabled accepts null, so a row can
            // exist without a creating user, a last-changing user, a group, a description or data.
            migrationBuilder.CreateTable(
                name: "LinuxProcessBlacklist",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreationTime = table.Column<DateTime>(nullable: false),
                    UserId = table.Column<Guid>(nullable: true),
                    LastChangedTime = table.Column<DateTime>(nullable: false),
                    LastChangedUserId = table.Column<Guid>(nullable: true),
                    Enabled = table.Column<bool>(nullable: false),
                    GroupGuid = table.Column<Guid>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    Data = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key; nothing here generates it, so whatever inserts a row
                    // must supply the Guid.
                    table.PrimaryKey("PK_LinuxProcessBlacklist", x => x.Id);
                    // Restrict means the database refuses to delete a user while a blacklist row
                    // still names that user in UserId.
                    table.ForeignKey(
                        name: "FK_LinuxProcessBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // These indexes on the link columns support lookups and referential checks from the
            // two list tables toward blacklist entries.
            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId");

            // Indexes the user reference so rows created by a given user can be found without a
            // table scan.
            migrationBuilder.CreateIndex(
                name: "IX_LinuxProcessBlacklist_UserId",
                table: "LinuxProcessBlacklist",
                column: "UserId");

            // With Restrict, a blacklist entry cannot be deleted while any device list row still
            // points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId",
                principalTable: "LinuxProcessBlacklist",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // The group table follows the same rule: a referenced blacklist entry must be unlinked
            // before it can be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId",
                principalTable: "LinuxProcessBlacklist",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys into the blacklist table are dropped before the table itself,
            // since dropping a table that is still referenced would fail.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            // Dropping the table also removes its own index and its foreign key to Users.
            migrationBuilder.DropTable(
                name: "LinuxProcessBlacklist");

            // The indexes are removed before their columns, so no index is left on a column being
            // dropped.
            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // Dropping the link columns discards any blacklist links stored in them, so a later Up
            // starts these columns as null again.
            migrationBuilder.DropColumn(
                name: "LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");
        }
    }
}
