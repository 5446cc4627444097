/*
 * Changes the PostgreSQL schema of the ExternalMediaPermissions table. Up drops the RemovedDate
 * column and adds two nullable text columns, AdminMessage and AgentMessage. Down drops both
 * message columns and restores RemovedDate, so message text is lost on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Migration("20240806070513_AddMsgForExternalMediaPermission")]
    public partial class AddMsgForExternalMediaPermission : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored RemovedDate value, and Down recreates the
            // column but cannot bring those values back.
            migrationBuilder.DropColumn(
                name: "RemovedDate",
                table: "ExternalMediaPermissions");

            // The column is nullable, so existing rows get null and no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "AdminMessage",
                table: "ExternalMediaPermissions",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AgentMessage",
                table: "ExternalMediaPermissions",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AdminMessage",
                table: "ExternalMediaPermissions");

            migrationBuilder.DropColumn(
                name: "AgentMessage",
                table: "ExternalMediaPermissions");

            // The column is non-nullable, so existing rows need a default, and the minimum
            // DateTime value with Unspecified kind fills them.
            migrationBuilder.AddColumn<DateTime>(
                name: "RemovedDate",
                table: "ExternalMediaPermissions",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }
    }
}
