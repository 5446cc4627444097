/*
 * Entity Framework Core migration that removes the LogId column from the ExternalMediaPermissions
 * table on upgrade and re-adds it as a non-nullable uniqueidentifier on rollback.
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
    [Migration("20240803100721_UpdateExternalMediaPermission")]
    public partial class UpdateExternalMediaPermission : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so a later rollback cannot bring
            // them back.
            migrationBuilder.DropColumn(
                name: "LogId",
                table: "ExternalMediaPermissions");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The restored column is non-nullable, so existing rows receive the default supplied
            // here instead of their former LogId values.
            migrationBuilder.AddColumn<Guid>(
                name: "LogId",
                table: "ExternalMediaPermissions",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));
        }
    }
}
