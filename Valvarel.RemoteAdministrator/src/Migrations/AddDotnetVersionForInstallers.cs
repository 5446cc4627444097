/*
 * Entity Framework Core migration that adds a nullable string DotnetVersion column to the
 * Installers table on upgrade and removes it again on rollback.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240711143926_AddDotnetVersionForInstallers")]
    public partial class AddDotnetVersionForInstallers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing Installers rows need no default value and read
            // back as null until a version is written.
            migrationBuilder.AddColumn<string>(
                name: "DotnetVersion",
                table: "Installers",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any DotnetVersion values stored since then are lost when the column
            // is dropped.
            migrationBuilder.DropColumn(
                name: "DotnetVersion",
                table: "Installers");
        }
    }
}
