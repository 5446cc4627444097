/*
 * Schema migration that replaces the ComputerName text column of ExternalMediaLogs with a required
 * DeviceId column tied to the Devices table. Up adds the column, deletes rows that match no
 * device, then indexes the column and adds a cascading foreign key. Down reverses these steps in
 * the opposite order.
 */
#nullable disable

using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240110085123_AddDeviceIdForExternalMediaLogTable")]
    public partial class AddDeviceIdForExternalMediaLogTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so nothing is copied into DeviceId.
            migrationBuilder.DropColumn(
                name: "ComputerName",
                table: "ExternalMediaLogs");

            // Existing rows receive the default value because the column is non-nullable.
            migrationBuilder.AddColumn<Guid>(
                name: "DeviceId",
                table: "ExternalMediaLogs",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Rows that cannot be linked to a device are removed.
            migrationBuilder.Sql("DELETE FROM [ExternalMediaLogs] WHERE [DeviceId] NOT IN (SELECT [Id] FROM [Devices])");

            // The delete above must run before this point, or adding the foreign key would fail on
            // orphaned rows.
            migrationBuilder.CreateIndex(
                name: "IX_ExternalMediaLogs_DeviceId",
                table: "ExternalMediaLogs",
                column: "DeviceId");

            // With cascade, deleting a device also deletes its external media log rows.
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
            migrationBuilder.DropForeignKey(
                name: "FK_ExternalMediaLogs_Devices_DeviceId",
                table: "ExternalMediaLogs");

            migrationBuilder.DropIndex(
                name: "IX_ExternalMediaLogs_DeviceId",
                table: "ExternalMediaLogs");

            // SQL Server will not drop a column that an index or constraint still references, so
            // those are removed first.
            migrationBuilder.DropColumn(
                name: "DeviceId",
                table: "ExternalMediaLogs");

            // The column comes back nullable and empty, since the original names were lost in Up.
            migrationBuilder.AddColumn<string>(
                name: "ComputerName",
                table: "ExternalMediaLogs",
                type: "nvarchar(max)",
                nullable: true);
        }
    }
}
