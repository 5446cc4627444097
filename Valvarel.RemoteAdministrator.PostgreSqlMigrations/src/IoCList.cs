/*
 * An Entity Framework Core migration for PostgreSQL that merges four per-kind blacklist tables
 * into one IoCList table. It also links the device and group black/whitelist tables to that table
 * through a new IoCListItemId column. Up runs in three stages: schema changes, then copying rows
 * with an integer IoCType that records each row's source table, then pointing existing links at
 * the copied rows. Each stage depends on the one before it. Down removes only the schema
 * additions; the old blacklist tables are never changed here, so their data is still present after
 * a rollback.
 */
#nullable disable

using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240711101106_IoCList")]
    public partial class IoCList : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable because existing rows have no value until the UPDATE
            // statements at the end of Up fill it in. Rows with no old blacklist link stay null.
            migrationBuilder.AddColumn<Guid>(
                name: "IoCListItemId",
                table: "GroupBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "IoCListItemId",
                table: "DeviceBlackAndWhitelist",
                type: "uuid",
                nullable: true);

            // Columns shared by every kind come first, followed by kind-specific columns, which
            // are nullable. Size is NOT NULL with a default of 0, so URL and process rows, whose
            // INSERTs never supply Size, get 0 instead of violating the constraint.
            migrationBuilder.CreateTable(
                name: "IoCList",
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
                    IoCType = table.Column<int>(type: "integer", nullable: false),
                    Url = table.Column<string>(type: "text", nullable: true),
                    Fingerprint = table.Column<string>(type: "text", nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
                    Pattern = table.Column<string>(type: "text", nullable: true),
                    Process = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IoCList", x => x.Id);
                    // UserId is nullable, so an item can exist without an owning user.
                    table.ForeignKey(
                        name: "FK_IoCList_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // These indexes cover the new foreign key columns, so lookups and joins on
            // IoCListItemId do not scan the whole table.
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

            // The foreign keys exist before the data is copied. Each later UPDATE must therefore
            // set IoCListItemId only to Ids already present in IoCList, which the INSERTs ensure.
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

            // Ids are copied unchanged, so an old UrlBlacklistEntryId value is also a valid
            // IoCList key for the UPDATEs below. The literal 3 tags these rows as coming from
            // UrlBlacklist. Because Id is the primary key, an Id that appears in more than one
            // source table makes the later INSERT fail.
            migrationBuilder.Sql(@"INSERT INTO ""IoCList"" (""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", ""IoCType"", ""Url"") SELECT ""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", 3, ""Url"" FROM ""UrlBlacklist""");
            // File rows are the only ones that carry Fingerprint, Size and Pattern. They are
            // tagged with IoCType 1.
            migrationBuilder.Sql(@"INSERT INTO ""IoCList"" (""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", ""IoCType"", ""Fingerprint"", ""Size"", ""Pattern"") SELECT ""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", 1, ""Fingerprint"", ""Size"", ""Pattern"" FROM ""FileBlacklist""");
            // Windows process names go into the shared Process column with IoCType 5.
            migrationBuilder.Sql(@"INSERT INTO ""IoCList"" (""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", ""IoCType"", ""Process"") SELECT ""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", 5, ""WindowsProcess"" FROM ""WindowsProcessBlacklist""");
            // Linux process names use the same Process column, so only IoCType 6 tells them apart
            // from Windows rows.
            migrationBuilder.Sql(@"INSERT INTO ""IoCList"" (""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", ""IoCType"", ""Process"") SELECT ""Id"", ""CreationTime"", ""CreatedByUserId"", ""ModificationTime"", ""ModifedByUserId"", ""IsDisabled"", ""UserId"", ""Description"", 6, ""LinuxProcess"" FROM ""LinuxProcessBlacklist""");

            // Each statement copies one old link column. If a row has more than one set, later
            // statements overwrite earlier ones. For example, a row with both FileBlacklistEntryId
            // and UrlBlacklistEntryId ends up pointing at the URL item.
            migrationBuilder.Sql(@"UPDATE ""DeviceBlackAndWhitelist"" SET ""IoCListItemId""=""FileBlacklistEntryId"" WHERE ""FileBlacklistEntryId"" IS NOT NULL");
            migrationBuilder.Sql(@"UPDATE ""DeviceBlackAndWhitelist"" SET ""IoCListItemId""=""UrlBlacklistEntryId"" WHERE ""UrlBlacklistEntryId"" IS NOT NULL");
            migrationBuilder.Sql(@"UPDATE ""DeviceBlackAndWhitelist"" SET ""IoCListItemId""=""WindowsProcessBlacklistEntryId"" WHERE ""WindowsProcessBlacklistEntryId"" IS NOT NULL");
            migrationBuilder.Sql(@"UPDATE ""DeviceBlackAndWhitelist"" SET ""IoCListItemId""=""LinuxProcessBlacklistEntryId"" WHERE ""LinuxProcessBlacklistEntryId"" IS NOT NULL");
            // The group table gets the same four steps in the same order, with the same overwrite
            // behaviour.
            migrationBuilder.Sql(@"UPDATE ""GroupBlackAndWhitelist"" SET ""IoCListItemId""=""FileBlacklistEntryId"" WHERE ""FileBlacklistEntryId"" IS NOT NULL");
            migrationBuilder.Sql(@"UPDATE ""GroupBlackAndWhitelist"" SET ""IoCListItemId""=""UrlBlacklistEntryId"" WHERE ""UrlBlacklistEntryId"" IS NOT NULL");
            migrationBuilder.Sql(@"UPDATE ""GroupBlackAndWhitelist"" SET ""IoCListItemId""=""WindowsProcessBlacklistEntryId"" WHERE ""WindowsProcessBlacklistEntryId"" IS NOT NULL");
            migrationBuilder.Sql(@"UPDATE ""GroupBlackAndWhitelist"" SET ""IoCListItemId""=""LinuxProcessBlacklistEntryId"" WHERE ""LinuxProcessBlacklistEntryId"" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys are dropped first, because IoCList cannot be dropped while other
            // tables still reference it.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_IoCList_IoCListItemId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_IoCList_IoCListItemId",
                table: "GroupBlackAndWhitelist");

            // Dropping the table discards every copied row and any item created since the
            // migration.
            migrationBuilder.DropTable(
                name: "IoCList");

            // Each index is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_IoCListItemId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_IoCListItemId",
                table: "DeviceBlackAndWhitelist");

            // Dropping the column removes every IoCListItemId link. The old per-kind link columns
            // were not changed by Up, so they still hold their values.
            migrationBuilder.DropColumn(
                name: "IoCListItemId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "IoCListItemId",
                table: "DeviceBlackAndWhitelist");
        }
    }
}
