/*
 * An Entity Framework Core migration that adds a nullable string column named ProductVersion to
 * the Policies table and removes it again on rollback.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220111102647_ProductVersionAddedToPolicy")]
    public partial class ProductVersionAddedToPolicy : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing Policies rows get null and need no default
            // value.
            migrationBuilder.AddColumn<string>(
                name: "ProductVersion",
                table: "Policies",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column on rollback discards any ProductVersion values stored since Up
            // ran.
            migrationBuilder.DropColumn(
                name: "ProductVersion",
                table: "Policies");
        }
    }
}
