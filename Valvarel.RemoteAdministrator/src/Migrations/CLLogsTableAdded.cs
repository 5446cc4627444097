/*
 * Entity Framework Core migration that adds a CLLogs table tied to Devices: Up creates the table
 * with its key, foreign key and DeviceId index, and Down drops the table.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220520150250_CLLogsTableAdded")]
    public partial class CLLogsTableAdded : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id and both date columns are required; DeviceId, Status, LogType, LineType and
            // UpdateUserId may be null.
            migrationBuilder.CreateTable(
                name: "CLLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreateDate = table.Column<DateTime>(nullable: false),
                    DeviceId = table.Column<Guid>(nullable: true),
                    Status = table.Column<string>(nullable: true),
                    LogType = table.Column<string>(nullable: true),
                    LineType = table.Column<Guid>(nullable: true),
                    UpdateDate = table.Column<DateTime>(nullable: false),
                    UpdateUserId = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CLLogs", x => x.Id);
                    // With Restrict, deleting a Devices row still referenced by CLLogs rows is
                    // refused; rows with a null DeviceId are not tied to any device.
                    table.ForeignKey(
                        name: "FK_CLLogs_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes the foreign key column so lookups and joins by device avoid scanning the
            // whole table.
            migrationBuilder.CreateIndex(
                name: "IX_CLLogs_DeviceId",
                table: "CLLogs",
                column: "DeviceId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key, foreign key and index, and discards all
            // stored log rows.
            migrationBuilder.DropTable(
                name: "CLLogs");
        }
    }
}
