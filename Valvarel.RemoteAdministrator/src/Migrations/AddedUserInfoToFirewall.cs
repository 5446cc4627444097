/*
 * Entity Framework Core migration linking firewall rules in PFRules to the user who created them:
 * Up indexes CreatedByUserId and makes it a foreign key to Users.Id, and Down removes both in
 * reverse order.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20210809070106_AddedUserInfoToFirewall")]
    public partial class AddedUserInfoToFirewall : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_PFRules_CreatedByUserId",
                table: "PFRules",
                column: "CreatedByUserId");

            // Restrict blocks deleting a Users row while any PFRules row still references its Id,
            // rather than cascading or nulling.
            migrationBuilder.AddForeignKey(
                name: "FK_PFRules_Users_CreatedByUserId",
                table: "PFRules",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up in reverse, removing the constraint before the index created ahead of it.
            migrationBuilder.DropForeignKey(
                name: "FK_PFRules_Users_CreatedByUserId",
                table: "PFRules");

            migrationBuilder.DropIndex(
                name: "IX_PFRules_CreatedByUserId",
                table: "PFRules");
        }
    }
}
