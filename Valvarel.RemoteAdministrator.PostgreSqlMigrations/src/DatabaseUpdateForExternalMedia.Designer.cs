using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230828135610_DatabaseUpdateForExternalMedia")]
    public partial class DatabaseUpdateForExternalMedia : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "EndHour",
                table: "UsbEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EndMinute",
                table: "UsbEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "IsAllDay",
                table: "UsbEntries",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsAuthorizationPeriodEnable",
                table: "UsbEntries",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "StartHour",
                table: "UsbEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "StartMinute",
                table: "UsbEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SumOfDayIds",
                table: "UsbEntries",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.CreateTable(
                name: "ExternalMediaLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid"),
                    VendorID = table.Column<Guid>(type: "uuid"),
                    CreateDate = table.Column<DateTime>(type: "timestamp with time zone"),
                    ComputerName = table.Column<string>(type: "text", nullable: true),
                    DeviceModelDefinition = table.Column<string>(type: "text", nullable: true),
                    DeviceModelName = table.Column<string>(type: "text", nullable: true),
                    DevicePlugCreateTime = table.Column<DateTime>(type: "timestamp with time zone"),
                    UserName = table.Column<string>(type: "text", nullable: true),
                    ActiveUserName = table.Column<string>(type: "text", nullable: true),
                    FileOperationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FileOperationType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalMediaLogs", x => x.Id);
                });
            
            migrationBuilder.CreateTable(
                name: "UsbBlacklistEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid"),
                    CreateDate = table.Column<DateTime>(type: "timestamp with time zone"),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdateDate = table.Column<DateTime>(type: "timestamp with time zone"),
                    AuthorizationPeriodEntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    UsbVendorEntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    VendorName = table.Column<string>(type: "text", nullable: true),
                    DeviceModelDefinition = table.Column<string>(type: "text", nullable: true),
                    DeviceModelDescription = table.Column<string>(type: "text", nullable: true),
                    DeviceModelName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsbBlacklistEntries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UsbBlacklistEntries_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });
            
            migrationBuilder.CreateIndex(
                name: "IX_UsbBlacklistEntries_UserId",
                table: "UsbBlacklistEntries",
                column: "UserId");
        }
    }
}
