/*
 * Adds creator and modifier user columns and creation and modification timestamps to the
 * BlockedIpAddresses table, and links the creator column to Users. Up adds the four columns, then
 * an index and a foreign key on CreatedByUserId. Down undoes this, dropping the foreign key and
 * index before the column they rest on. Only CreatedByUserId gets an index and a foreign key;
 * ModifedByUserId stays a plain nullable column.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221020070700_CreatedByUserAddedToBlockedIpAddress")]
    public partial class CreatedByUserAddedToBlockedIpAddress : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table stay valid without a creator.
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedByUserId",
                table: "BlockedIpAddresses",
                nullable: true);

            // The column is non-null, so existing rows are filled with DateTime.MinValue of
            // unspecified kind.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreationTime",
                table: "BlockedIpAddresses",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<Guid>(
                name: "ModifedByUserId",
                table: "BlockedIpAddresses",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ModificationTime",
                table: "BlockedIpAddresses",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.CreateIndex(
                name: "IX_BlockedIpAddresses_CreatedByUserId",
                table: "BlockedIpAddresses",
                column: "CreatedByUserId");

            // Restrict makes deleting a user fail while any blocked address still names that user
            // as creator.
            migrationBuilder.AddForeignKey(
                name: "FK_BlockedIpAddresses_Users_CreatedByUserId",
                table: "BlockedIpAddresses",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and index are removed first because the database will not drop a
            // column they still depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_BlockedIpAddresses_Users_CreatedByUserId",
                table: "BlockedIpAddresses");

            migrationBuilder.DropIndex(
                name: "IX_BlockedIpAddresses_CreatedByUserId",
                table: "BlockedIpAddresses");

            migrationBuilder.DropColumn(
                name: "CreatedByUserId",
                table: "BlockedIpAddresses");

            migrationBuilder.DropColumn(
                name: "CreationTime",
                table: "BlockedIpAddresses");

            // The name must match the column added in Up exactly, spelling included, or the drop
            // fails.
            migrationBuilder.DropColumn(
                name: "ModifedByUserId",
                table: "BlockedIpAddresses");

            migrationBuilder.DropColumn(
                name: "ModificationTime",
                table: "BlockedIpAddresses");
        }
    }
}
