/*
 * Links each policy property to the user who created it. Up indexes the
 * PolicyProperties.CreatedByUserId column, which this migration does not add, and makes it a
 * foreign key to Users.Id. Down removes both in reverse order.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230608114121_AddPolicyPropertyCreatedByUser")]
    public partial class AddPolicyPropertyCreatedByUser : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_PolicyProperties_CreatedByUserId",
                table: "PolicyProperties",
                column: "CreatedByUserId");

            // No onDelete argument is given, so the default ReferentialAction.NoAction applies.
            // Deleting a user that is still referenced here fails at the database.
            migrationBuilder.AddForeignKey(
                name: "FK_PolicyProperties_Users_CreatedByUserId",
                table: "PolicyProperties",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before the index, reversing Up, because the database may
            // depend on that index to enforce the key.
            migrationBuilder.DropForeignKey(
                name: "FK_PolicyProperties_Users_CreatedByUserId",
                table: "PolicyProperties");

            migrationBuilder.DropIndex(
                name: "IX_PolicyProperties_CreatedByUserId",
                table: "PolicyProperties");
        }
    }
}
