/*
 * Adds five non-nullable columns to the ValvarelServers table when the migration is applied, and
 * drops the same five when it is rolled back. Up and Down are invoked by the Entity Framework Core
 * migration runner, not by application code. Down removes exactly the columns Up creates, so
 * applying and then reverting leaves the table schema as it was.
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
    [Migration("20240705104307_UpdateValvarelServersTable")]
    public partial class UpdateValvarelServersTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL on a table that may already hold rows, so every existing row
            // is filled with the default 0.
            migrationBuilder.AddColumn<int>(
                name: "HourValue",
                table: "ValvarelServers",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "IsAutoIntegration",
                table: "ValvarelServers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsInstallAppsOnNewDevices",
                table: "ValvarelServers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows get midnight on 1 January of year 1, the smallest DateTime value,
            // stored in a timestamp with time zone column.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastRunTime",
                table: "ValvarelServers",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<int>(
                name: "Status",
                table: "ValvarelServers",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever data it held, so running Up again afterwards
            // brings back only the defaults.
            migrationBuilder.DropColumn(
                name: "HourValue",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "IsAutoIntegration",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "IsInstallAppsOnNewDevices",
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
