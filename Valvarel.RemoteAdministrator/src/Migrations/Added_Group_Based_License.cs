using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class Added_Group_Based_License : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Licenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ActivateTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AppType = table.Column<int>(type: "int", nullable: false),
                    CloudScanFileMB = table.Column<long>(type: "bigint", nullable: false),
                    CloudScanHashMB = table.Column<long>(type: "bigint", nullable: false),
                    CloudScanType = table.Column<int>(type: "int", nullable: false),
                    Comment = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExpireTime = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDisabled = table.Column<bool>(type: "bit", nullable: false),
                    LicenseKey = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    OfflineLicense = table.Column<bool>(type: "bit", nullable: false),
                    ScanSignedFiles = table.Column<bool>(type: "bit", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    UsedLicenseCount = table.Column<long>(type: "bigint", nullable: false),
                    UserCount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Licenses", x => x.Id);
                });

            migrationBuilder.AddColumn<Guid>(
                name: "LicenseId",
                table: "Groups",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Groups_LicenseId",
                table: "Groups",
                column: "LicenseId");

            migrationBuilder.AddForeignKey(
                name: "FK_Groups_Licenses_LicenseId",
                table: "Groups",
                column: "LicenseId",
                principalTable: "Licenses",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Groups_Licenses_LicenseId",
                table: "Groups");

            migrationBuilder.DropIndex(
                name: "IX_Groups_LicenseId",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "LicenseId",
                table: "Groups");

            migrationBuilder.DropTable(
                name: "Licenses");
        }
    }
}
