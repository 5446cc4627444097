/*
 * Removes four blacklist tables (Windows process, URL, Linux process and file) and the nullable
 * link columns that point at them from the DeviceBlackAndWhitelist and GroupBlackAndWhitelist
 * tables. Up works in dependency order. It drops the eight foreign keys, then the four tables,
 * then the indexes on the link columns, then the columns themselves. Down rebuilds the same schema
 * in the reverse order, ending with the foreign keys once both their columns and principal tables
 * exist. The DbContext attribute ties the migration to ValvarelDbContext, and the Migration
 * attribute's ID is what Entity Framework Core records in its history table to decide whether Up
 * has already run.
 */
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
            // The foreign keys must go first, because SQL Server refuses to drop a table that
            // another table's constraint still references. These eight keys are the only
            // references into the four blacklist tables in this schema, four from each link table.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // The device table has one key per blacklist kind, so four keys in all. Each key is
            // named FK_<dependent>_<principal>_<column>, and the name must match the database
            // exactly or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_UrlBlacklist_UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // The group table carries the same four keys as the device table. They must also be
            // gone before any DropTable below can succeed.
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

            // Dropping a table deletes all its rows along with its own primary key, its key to
            // Users and its UserId index. None of these need a separate drop. Link columns that
            // held entry IDs keep their values for now but no longer point at anything.
            migrationBuilder.DropTable(
                name: "FileBlacklist");

            // With the keys removed above, the order among the four DropTable calls does not
            // matter.
            migrationBuilder.DropTable(
                name: "LinuxProcessBlacklist");

            migrationBuilder.DropTable(
                name: "UrlBlacklist");

            migrationBuilder.DropTable(
                name: "WindowsProcessBlacklist");

            // The link-column indexes are dropped before their columns because SQL Server will not
            // drop a column that an index still depends on. These indexes belong to the link
            // tables, not the dropped ones, so they survive the DropTable calls and need dropping
            // here.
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

            // The device table's four indexes mirror the group table's. Each is named
            // IX_<table>_<column>.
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

            // The columns are removed last, once no key or index refers to them. Any entry IDs
            // still stored in them are discarded. After this the group table holds no reference to
            // any blacklist entry.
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

            // These are the same four columns on the device table. The rest of each link table's
            // columns and rows are left untouched.
            migrationBuilder.DropColumn(
                name: "FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            // This is the final step of Up. Both link tables now have only the columns they had
            // apart from these blacklist links.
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
                type: "uniqueidentifier",
                nullable: true);

            // Every restored link column is nullable, so SQL Server can add it to a table that
            // already has rows and fill those rows with NULL. A non-nullable Guid column would
            // need a default value to be supplied for existing rows.
            migrationBuilder.AddColumn<Guid>(
                name: "UrlBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            // The group table gets the same four nullable uniqueidentifier columns. At this point
            // no key constrains them yet, so any value would be accepted.
            migrationBuilder.AddColumn<Guid>(
                name: "WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UrlBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            // The indexes are recreated under the IX_<table>_<column> names that Up drops. A later
            // run of Up finds them by those exact names.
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

            // The group-side indexes follow, one per link column, matching the four DropIndex
            // calls for this table in Up.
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

            // The blacklist tables are created before the link keys at the end of Down, since a
            // foreign key needs its principal table to exist. All four tables share the same
            // leading columns: Id, the creation and modification times and user IDs, IsDisabled,
            // UserId and Description. Only their last columns differ.
            migrationBuilder.CreateTable(
                name: "WindowsProcessBlacklist",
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
                    WindowsProcess = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Id is a non-nullable Guid with no default set here. Every inserted row must
                    // therefore supply its own value, and duplicates are rejected by this primary
                    // key.
                    table.PrimaryKey("PK_WindowsProcessBlacklist", x => x.Id);
                    // Only UserId is tied to Users. CreatedByUserId and ModifedByUserId are plain
                    // nullable Guids with no constraint. No onDelete is given, so the builder's
                    // no-action default applies, and deleting a Users row that a blacklist row
                    // still references fails.
                    table.ForeignKey(
                        name: "FK_WindowsProcessBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // UserId gets its own index, which Up never names explicitly because DropTable removes
            // it with the table.
            migrationBuilder.CreateIndex(
                name: "IX_WindowsProcessBlacklist_UserId",
                table: "WindowsProcessBlacklist",
                column: "UserId");

            // The URL table has the same shape as the Windows process table. The only difference
            // is its last column, Url, a nullable nvarchar(max).
            migrationBuilder.CreateTable(
                name: "UrlBlacklist",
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
                    Url = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key and Users key use the same naming pattern as the first
                    // table, so each name here is unique to its table.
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

            // The Linux process table again differs only in its last column, LinuxProcess.
            migrationBuilder.CreateTable(
                name: "LinuxProcessBlacklist",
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
                    LinuxProcess = table.Column<string>(type: "nvarchar(max)", nullable: true)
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

            // The file table has three specific columns instead of one. Size is a non-nullable
            // bigint, so every row must carry a number, while Pattern and Fingerprint may be NULL.
            migrationBuilder.CreateTable(
                name: "FileBlacklist",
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
                    Pattern = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Fingerprint = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FileBlacklist", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FileBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // This is the last of the four UserId indexes. It is created after its table because
            // an index needs the table to exist.
            migrationBuilder.CreateIndex(
                name: "IX_FileBlacklist_UserId",
                table: "FileBlacklist",
                column: "UserId");

            // The link keys come last, after both the columns and the principal tables exist. The
            // keys are accepted even though the link tables may hold rows, because every link
            // column was just added as NULL, and SQL Server does not check NULL foreign key values
            // against the principal table.
            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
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
                name: "FK_GroupBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId",
                principalTable: "LinuxProcessBlacklist",
                principalColumn: "Id");

            // The file key completes the group table's four keys. Like the others, it gives no
            // onDelete, so deleting a blacklist row that a group entry still references fails.
            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "FileBlacklistEntryId",
                principalTable: "FileBlacklist",
                principalColumn: "Id");

            // The device table gets the same four keys, named exactly as Up drops them so the two
            // methods can run back and forth.
            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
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
                name: "FK_DeviceBlackAndWhitelist_LinuxProcessBlacklist_LinuxProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "LinuxProcessBlacklistEntryId",
                principalTable: "LinuxProcessBlacklist",
                principalColumn: "Id");

            // The final key restores the schema Up removed. The four new tables stay empty, and
            // every link column stays NULL until data is written again.
            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_FileBlacklist_FileBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "FileBlacklistEntryId",
                principalTable: "FileBlacklist",
                principalColumn: "Id");
        }
    }
}
