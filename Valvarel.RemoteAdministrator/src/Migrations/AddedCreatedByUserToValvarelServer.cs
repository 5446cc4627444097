/*
 * Links each row's CreatedByUserId in ValvarelServers to a row in Users. Up first indexes the
 * existing column and then adds the foreign key. Down undoes both steps in reverse order.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20211230154001_AddedCreatedByUserToValvarelServer")]
    public partial class AddedCreatedByUserToValvarelServer : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_ValvarelServers_CreatedByUserId",
                table: "ValvarelServers",
                column: "CreatedByUserId");

            // With Restrict, the database rejects deleting a user while any server row still
            // references that user's Id.
            migrationBuilder.AddForeignKey(
                name: "FK_ValvarelServers_Users_CreatedByUserId",
                table: "ValvarelServers",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped before its index because some providers refuse to drop an
            // index that a foreign key still relies on.
            migrationBuilder.DropForeignKey(
                name: "FK_ValvarelServers_Users_CreatedByUserId",
                table: "ValvarelServers");

            migrationBuilder.DropIndex(
                name: "IX_ValvarelServers_CreatedByUserId",
                table: "ValvarelServers");
        }
    }
}
