/*
 * Entity Framework Core migration that adds a nullable Guid column to Updates and ties
 * ServerTasks.CreatedByUserId to Users.Id through an index and a foreign key; Down undoes these
 * steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20211208140249_ApiUpdateFix")]
    public partial class ApiUpdateFix : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable lets the column be added to a table that already has rows, which get
            // null rather than needing a default.
            migrationBuilder.AddColumn<Guid>(
                name: "ValvarelUpdateId",
                table: "Updates",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ServerTasks_CreatedByUserId",
                table: "ServerTasks",
                column: "CreatedByUserId");

            // Restrict blocks deleting a user still referenced by a task, and any existing
            // CreatedByUserId without a matching Users.Id makes this step fail.
            migrationBuilder.AddForeignKey(
                name: "FK_ServerTasks_Users_CreatedByUserId",
                table: "ServerTasks",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, since some databases refuse to drop an index a
            // constraint still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_ServerTasks_Users_CreatedByUserId",
                table: "ServerTasks");

            migrationBuilder.DropIndex(
                name: "IX_ServerTasks_CreatedByUserId",
                table: "ServerTasks");

            migrationBuilder.DropColumn(
                name: "ValvarelUpdateId",
                table: "Updates");
        }
    }
}
