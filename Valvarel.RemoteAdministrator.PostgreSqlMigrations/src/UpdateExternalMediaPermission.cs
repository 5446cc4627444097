/*
 * Removes the LogId column from the ExternalMediaPermissions table on upgrade, and restores it as
 * a non-nullable uuid column on rollback.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240803101309_UpdateExternalMediaPermission")]
    public partial class UpdateExternalMediaPermission : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, and Down cannot bring them back.
            migrationBuilder.DropColumn(
                name: "LogId",
                table: "ExternalMediaPermissions");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Existing rows need a value for this non-nullable column, so each one receives the
            // defaultValue given here.
            migrationBuilder.AddColumn<Guid>(
                name: "LogId",
                table: "ExternalMediaPermissions",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));
        }
    }
}
