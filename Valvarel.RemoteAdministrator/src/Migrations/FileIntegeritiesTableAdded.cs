/*
 * Entity Framework Core migration, bound to ValvarelDbContext, that adds a FileIntegrities table
 * whose rows each belong to a row in Devices. Up creates the table, its key, the foreign key and a
 * DeviceId index. Down removes it all again.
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
    [Migration("20220528083110_FileIntegeritiesTableAdded")]
    public partial class FileIntegeritiesTableAdded : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id, DeviceId, StatusId and the two timestamps are required. The text columns
            // and both Kind columns accept null.
            migrationBuilder.CreateTable(
                name: "FileIntegrities",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    DeviceId = table.Column<Guid>(nullable: false),
                    FileName = table.Column<string>(nullable: true),
                    ExeDotNet = table.Column<string>(nullable: true),
                    BaseLine = table.Column<string>(nullable: true),
                    StatusId = table.Column<Guid>(nullable: false),
                    ChangedDateTime = table.Column<DateTime>(nullable: false),
                    ChangedKind = table.Column<Guid>(nullable: true),
                    CreatedDateTime = table.Column<DateTime>(nullable: false),
                    CreatedKind = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    // The key is Id alone, so one device can own many rows.
                    table.PrimaryKey("PK_FileIntegrities", x => x.Id);
                    // The Devices table with its Id column must already exist. Deleting a device
                    // deletes its rows here too.
                    table.ForeignKey(
                        name: "FK_FileIntegrities_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index is not unique and speeds lookups by device.
            migrationBuilder.CreateIndex(
                name: "IX_FileIntegrities_DeviceId",
                table: "FileIntegrities",
                column: "DeviceId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its key, foreign key and index, and every stored row.
            migrationBuilder.DropTable(
                name: "FileIntegrities");
        }
    }
}
