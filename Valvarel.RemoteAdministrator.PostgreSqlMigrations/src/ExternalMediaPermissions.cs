namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Valvarel.RemoteAdministrator.Models;

[DbContext(typeof(ValvarelDbContext))]
[Migration("20240802134012_ExternalMediaPermissions")]
public partial class ExternalMediaPermissions : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "ExternalMediaPermissions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                LogId = table.Column<Guid>(type: "uuid", nullable: false),
                CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ActiveUser = table.Column<string>(type: "text", nullable: true),
                DeviceId = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<Guid>(type: "uuid", nullable: true),
                IpAddress = table.Column<string>(type: "text", nullable: true),
                AddedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                DriveSerialNumber = table.Column<string>(type: "text", nullable: true),
                DriveName = table.Column<string>(type: "text", nullable: true),
                Vendor = table.Column<string>(type: "text", nullable: true),
                Model = table.Column<string>(type: "text", nullable: true),
                ControlType = table.Column<int>(type: "integer", nullable: false),
                RemovedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ExternalMediaPermissions", x => x.Id);
                table.ForeignKey(
                    name: "FK_ExternalMediaPermissions_Devices_DeviceId",
                    column: x => x.DeviceId,
                    principalTable: "Devices",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_ExternalMediaPermissions_Users_UserId",
                    column: x => x.UserId,
                    principalTable: "Users",
                    principalColumn: "Id");
            });

        migrationBuilder.CreateIndex(
            name: "IX_ExternalMediaPermissions_DeviceId",
            table: "ExternalMediaPermissions",
            column: "DeviceId");

        migrationBuilder.CreateIndex(
            name: "IX_ExternalMediaPermissions_UserId",
            table: "ExternalMediaPermissions",
            column: "UserId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "ExternalMediaPermissions");
    }
}
