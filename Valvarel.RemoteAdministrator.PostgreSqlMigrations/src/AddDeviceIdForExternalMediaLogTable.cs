/*
 * Entity Framework Core migration that replaces the computer name on external media log entries
 * with a required DeviceId reference to Devices, backed by an index and a cascading foreign key;
 * Down undoes the schema steps in reverse order.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240111075020_AddDeviceIdForExternalMediaLogTable")]
    public partial class AddDeviceIdForExternalMediaLogTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its values, and Down only re-adds it empty.
            migrationBuilder.DropColumn(
                name: "ComputerName",
                table: "ExternalMediaLogs");

            // Because the column is non-nullable, every existing row is filled with the same
            // default value when it is added.
            migrationBuilder.AddColumn<Guid>(
                name: "DeviceId",
                table: "ExternalMediaLogs",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.CreateIndex(
                name: "IX_ExternalMediaLogs_DeviceId",
                table: "ExternalMediaLogs",
                column: "DeviceId");

            // Existing entries cannot be linked to any device once their computer names are gone,
            // so entries whose DeviceId matches no device are removed before the constraint is added.
            migrationBuilder.Sql(
                "DELETE FROM \"ExternalMediaLogs\" WHERE \"DeviceId\" NOT IN (SELECT \"Id\" FROM \"Devices\");");

            // This runs after the delete because any remaining row pointing at a missing device
            // would make adding the constraint fail. Cascade means deleting a device also deletes
            // its log entries.
            migrationBuilder.AddForeignKey(
                name: "FK_ExternalMediaLogs_Devices_DeviceId",
                table: "ExternalMediaLogs",
                column: "DeviceId",
                principalTable: "Devices",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first, since it depends on the column removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_ExternalMediaLogs_Devices_DeviceId",
                table: "ExternalMediaLogs");

            migrationBuilder.DropIndex(
                name: "IX_ExternalMediaLogs_DeviceId",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "DeviceId",
                table: "ExternalMediaLogs");

            // The column comes back nullable because no computer names can be restored, and rows
            // deleted in Up stay gone.
            migrationBuilder.AddColumn<string>(
                name: "ComputerName",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);
        }
    }
}
