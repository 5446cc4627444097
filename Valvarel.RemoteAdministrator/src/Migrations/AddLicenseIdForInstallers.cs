/*
 * An EF Core migration that adds a nullable GUID LicenseId column to the Installers table, and
 * drops that column again when rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Migration("20230919135503_AddLicenseIdForInstallers")]
    public partial class AddLicenseIdForInstallers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in Installers get NULL and need no default
            // value.
            migrationBuilder.AddColumn<Guid>(
                name: "LicenseId",
                table: "Installers",
                type: "uniqueidentifier",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any LicenseId values stored since then are lost.
            migrationBuilder.DropColumn(
                name: "LicenseId",
                table: "Installers");
        }
    }
}
