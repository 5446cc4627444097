/*
 * Adds four non-nullable columns to the ValvarelServers table as an Entity Framework Core
 * migration and removes them again on rollback. Up adds HourValue, IsAutoIntegration, LastRunTime
 * and Status, giving every existing row a fixed default value, and Down drops the same four
 * columns.
 */
#nullable disable
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240704122521_UpdateValvarelServersTable")]
    public partial class UpdateValvarelServersTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column added to a table that already has rows needs a default, so each
            // existing server row gets 0 here.
            migrationBuilder.AddColumn<int>(
                name: "HourValue",
                table: "ValvarelServers",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "IsAutoIntegration",
                table: "ValvarelServers",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The default is 0001-01-01 00:00, the same value as DateTime.MinValue; datetime2 is
            // used because its range starts at year 1.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastRunTime",
                table: "ValvarelServers",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<int>(
                name: "Status",
                table: "ValvarelServers",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes these columns along with any values stored in them since Up
            // ran.
            migrationBuilder.DropColumn(
                name: "HourValue",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "IsAutoIntegration",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "LastRunTime",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "ValvarelServers");
        }
    }
}
