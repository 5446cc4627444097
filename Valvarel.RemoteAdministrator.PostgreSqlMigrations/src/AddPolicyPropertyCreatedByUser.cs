/*
 * Adds a foreign key from PolicyProperties.CreatedByUserId to Users.Id, with an index on that
 * column, and removes both again on rollback. The CreatedByUserId column must already exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230608120943_AddPolicyPropertyCreatedByUser")]
    public partial class AddPolicyPropertyCreatedByUser : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index speeds up lookups and joins on the foreign key column. PostgreSQL does not
            // create one on the referencing side by itself.
            migrationBuilder.CreateIndex(
                name: "IX_PolicyProperties_CreatedByUserId",
                table: "PolicyProperties",
                column: "CreatedByUserId");

            // With no onDelete argument, EF Core's default NoAction applies, so a user still
            // referenced here cannot be deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_PolicyProperties_Users_CreatedByUserId",
                table: "PolicyProperties",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up in reverse order, dropping the constraint before the index.
            migrationBuilder.DropForeignKey(
                name: "FK_PolicyProperties_Users_CreatedByUserId",
                table: "PolicyProperties");

            migrationBuilder.DropIndex(
                name: "IX_PolicyProperties_CreatedByUserId",
                table: "PolicyProperties");
        }
    }
}
