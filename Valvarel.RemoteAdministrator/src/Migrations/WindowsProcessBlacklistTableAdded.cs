using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20221214093000_WindowsProcessBlacklistTableAdded")]
    public partial class WindowsProcessBlacklistTableAdded : Migration {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                type: "uniqueidentifier",
                nullable: true);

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
                    table.PrimaryKey("PK_WindowsProcessBlacklist", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WindowsProcessBlacklist_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_WindowsProcessBlacklist_UserId",
                table: "WindowsProcessBlacklist",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_DeviceBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId");

            migrationBuilder.AddForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId",
                principalTable: "WindowsProcessBlacklist",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_GroupBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist",
                column: "WindowsProcessBlacklistEntryId",
                principalTable: "WindowsProcessBlacklist",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DeviceBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_GroupBlackAndWhitelist_WindowsProcessBlacklist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropTable(
                name: "WindowsProcessBlacklist");

            migrationBuilder.DropIndex(
                name: "IX_GroupBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropIndex(
                name: "IX_DeviceBlackAndWhitelist_WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "WindowsProcessBlacklistEntryId",
                table: "GroupBlackAndWhitelist");

            migrationBuilder.DropColumn(
                name: "WindowsProcessBlacklistEntryId",
                table: "DeviceBlackAndWhitelist");
        }
    }
}
