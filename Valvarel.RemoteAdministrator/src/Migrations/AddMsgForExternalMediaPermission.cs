/*
 * An Entity Framework Core schema migration for the ExternalMediaPermissions table. Up drops the
 * RemovedDate column and adds two nullable nvarchar(max) text columns, AdminMessage and
 * AgentMessage. Down reverses these steps.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Migration("20240806070242_AddMsgForExternalMediaPermission")]
    public partial class AddMsgForExternalMediaPermission : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping RemovedDate deletes its stored values, so Down can recreate the column but
            // cannot bring back the old data.
            migrationBuilder.DropColumn(
                name: "RemovedDate",
                table: "ExternalMediaPermissions");

            // The column is nullable, so existing rows need no default and hold NULL until a
            // message is written.
            migrationBuilder.AddColumn<string>(
                name: "AdminMessage",
                table: "ExternalMediaPermissions",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AgentMessage",
                table: "ExternalMediaPermissions",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Down removes both message columns, which deletes any text stored in them.
            migrationBuilder.DropColumn(
                name: "AdminMessage",
                table: "ExternalMediaPermissions");

            migrationBuilder.DropColumn(
                name: "AgentMessage",
                table: "ExternalMediaPermissions");

            // The column is non-nullable, so every existing row gets the default DateTime(1,1,1),
            // which is DateTime.MinValue, instead of its former removal date.
            migrationBuilder.AddColumn<DateTime>(
                name: "RemovedDate",
                table: "ExternalMediaPermissions",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        }
    }
}
