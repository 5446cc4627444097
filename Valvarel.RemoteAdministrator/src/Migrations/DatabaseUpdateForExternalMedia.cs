/*
 * Schema migration that, applied forward, adds a table of external media log records, a table of
 * blacklisted USB devices optionally linked to users, and seven scheduling-related columns on
 * UsbEntries. Rolled back, it removes exactly those objects. EF Core runs Up when migrating
 * forward and Down when reverting past this migration, which is identified by the id in the
 * Migration attribute. Up needs an existing Users table with an Id column, because the blacklist
 * table references it. Down discards any data held in the dropped tables and columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20230828135610_DatabaseUpdateForExternalMedia")]
    public partial class DatabaseUpdateForExternalMedia : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting starts by dropping both tables this migration created. Dropping
            // UsbBlacklistEntries also removes the foreign key and the UserId index defined on it,
            // so neither needs a separate drop call.
            migrationBuilder.DropTable(
                name: "ExternalMediaLogs");

            migrationBuilder.DropTable(
                name: "UsbBlacklistEntries");

            // The seven UsbEntries columns are removed one by one, mirroring the AddColumn calls
            // in Up. Their values are lost, and running Up again refills every row with 0 or false
            // rather than the old values.
            migrationBuilder.DropColumn(
                name: "EndHour",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "EndMinute",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "IsAllDay",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "IsAuthorizationPeriodEnable",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "StartHour",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "StartMinute",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "SumOfDayIds",
                table: "UsbEntries");
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This table gets only a primary key, with no foreign keys or indexes, so the database
            // does not tie LogId or ComputerName to any other table. AddedDate, RemovedDate and
            // CreationTime are non-nullable, so every row must carry all three.
            migrationBuilder.CreateTable(
                name: "ExternalMediaLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ActiveUser = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AddedDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DriveName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DriveSerialNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IpAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LogId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Model = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RemovedDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Vendor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ComputerName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalMediaLogs", x => x.Id);
                });

            // UserId, CreatedByUserId and ModifedByUserId are all nullable. Only UserId receives a
            // foreign key below, so the database does not check the other two against any table.
            migrationBuilder.CreateTable(
                name: "UsbBlacklistEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Model = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SerialNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Vendor = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsbBlacklistEntries", x => x.Id);
                    // No onDelete argument is passed, so the builder's default referential action
                    // governs this link to Users. Because UserId is nullable, a blacklist entry
                    // can exist without belonging to a user.
                    table.ForeignKey(
                        name: "FK_UsbBlacklistEntries_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // Indexes the foreign key column under the name EF Core's conventions give it,
            // supporting lookups of blacklist entries by user.
            migrationBuilder.CreateIndex(
                name: "IX_UsbBlacklistEntries_UserId",
                table: "UsbBlacklistEntries",
                column: "UserId");

            // Every added UsbEntries column is non-nullable, so a default is required to fill rows
            // that already exist. After Up, each existing entry reads StartHour 0, StartMinute 0,
            // EndHour 0 and EndMinute 0.
            migrationBuilder.AddColumn<int>(
                name: "EndHour",
                table: "UsbEntries",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EndMinute",
                table: "UsbEntries",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "IsAllDay",
                table: "UsbEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Existing rows start with IsAllDay false and IsAuthorizationPeriodEnable false, since
            // bit columns default to false here.
            migrationBuilder.AddColumn<bool>(
                name: "IsAuthorizationPeriodEnable",
                table: "UsbEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "StartHour",
                table: "UsbEntries",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "StartMinute",
                table: "UsbEntries",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // SumOfDayIds is a single int column, so existing rows start with it at 0, like the
            // hour and minute additions.
            migrationBuilder.AddColumn<int>(
                name: "SumOfDayIds",
                table: "UsbEntries",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }
    }
}
