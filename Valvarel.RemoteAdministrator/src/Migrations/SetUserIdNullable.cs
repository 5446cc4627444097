/*
 * As an Entity Framework Core migration tied to ValvarelDbContext, makes the UserId column
 * optional in FileBlacklist, FileWhitelist, UrlBlacklist, UrlWhitelist and UsbEntries. It also
 * switches their foreign keys to Users from cascading deletes to restricted deletes. Up and Down
 * run the same three phases in the same order: drop the five foreign keys, alter the five UserId
 * columns, then add the keys back under the same names. Down reverts both the nullability and the
 * delete rule, so the two methods must stay mirror images of each other.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220926132134_SetUserIdNullable")]
    public partial class SetUserIdNullable : Migration
    {
        /// <summary>
        /// Runs when the database moves forward past this migration. Afterwards a list or USB entry
        /// row may exist with no owning user.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each foreign key is dropped first because the database will not alter a column that
            // a constraint depends on. The delete rule can also only change by recreating the
            // constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_FileBlacklist_Users_UserId",
                table: "FileBlacklist");

            migrationBuilder.DropForeignKey(
                name: "FK_FileWhitelist_Users_UserId",
                table: "FileWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_UrlBlacklist_Users_UserId",
                table: "UrlBlacklist");

            migrationBuilder.DropForeignKey(
                name: "FK_UrlWhitelist_Users_UserId",
                table: "UrlWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_UsbEntries_Users_UserId",
                table: "UsbEntries");

            // Only nullability changes here, and the column keeps its Guid CLR type. oldType
            // records the prior store type "uniqueidentifier" so the provider can build the ALTER
            // statement. Existing values are kept, so no row loses its user link.
            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "UsbEntries",
                nullable: true,
                oldClrType: typeof(System.Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "UrlWhitelist",
                nullable: true,
                oldClrType: typeof(System.Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "UrlBlacklist",
                nullable: true,
                oldClrType: typeof(System.Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "FileWhitelist",
                nullable: true,
                oldClrType: typeof(System.Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "FileBlacklist",
                nullable: true,
                oldClrType: typeof(System.Guid),
                oldType: "uniqueidentifier");

            // Keys are re-added only after all five columns are altered, reusing the names that
            // Down drops. With Restrict, the database rejects deleting a Users row that any of
            // these tables still references, instead of removing the dependent rows. Such rows
            // must be deleted, or have UserId set to null, first.
            migrationBuilder.AddForeignKey(
                name: "FK_FileBlacklist_Users_UserId",
                table: "FileBlacklist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_FileWhitelist_Users_UserId",
                table: "FileWhitelist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_UrlBlacklist_Users_UserId",
                table: "UrlBlacklist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_UrlWhitelist_Users_UserId",
                table: "UrlWhitelist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // UsbEntries gets the same Restrict rule as the four list tables, so all five tables
            // behave alike when a user is deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_UsbEntries_Users_UserId",
                table: "UsbEntries",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Reverses Up when rolling back to the previous migration. It drops the Restrict keys by
        /// the same names Up created.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped for the same reason as in Up: the columns cannot become NOT NULL while the
            // constraints reference them.
            migrationBuilder.DropForeignKey(
                name: "FK_FileBlacklist_Users_UserId",
                table: "FileBlacklist");

            migrationBuilder.DropForeignKey(
                name: "FK_FileWhitelist_Users_UserId",
                table: "FileWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_UrlBlacklist_Users_UserId",
                table: "UrlBlacklist");

            migrationBuilder.DropForeignKey(
                name: "FK_UrlWhitelist_Users_UserId",
                table: "UrlWhitelist");

            migrationBuilder.DropForeignKey(
                name: "FK_UsbEntries_Users_UserId",
                table: "UsbEntries");

            // Making UserId required again fails on any row whose UserId is null at rollback time,
            // for example a UsbEntries row saved after Up with no user. Such rows must be given a
            // user or removed before rolling back. Unlike in Up, the target store type is given
            // explicitly here.
            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "UsbEntries",
                type: "uniqueidentifier",
                nullable: false,
                oldClrType: typeof(System.Guid),
                oldNullable: true);

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "UrlWhitelist",
                type: "uniqueidentifier",
                nullable: false,
                oldClrType: typeof(System.Guid),
                oldNullable: true);

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "UrlBlacklist",
                type: "uniqueidentifier",
                nullable: false,
                oldClrType: typeof(System.Guid),
                oldNullable: true);

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "FileWhitelist",
                type: "uniqueidentifier",
                nullable: false,
                oldClrType: typeof(System.Guid),
                oldNullable: true);

            migrationBuilder.AlterColumn<System.Guid>(
                name: "UserId",
                table: "FileBlacklist",
                type: "uniqueidentifier",
                nullable: false,
                oldClrType: typeof(System.Guid),
                oldNullable: true);

            // Restores cascading deletes: removing a Users row again removes every FileBlacklist,
            // FileWhitelist, UrlBlacklist, UrlWhitelist and UsbEntries row that references it.
            migrationBuilder.AddForeignKey(
                name: "FK_FileBlacklist_Users_UserId",
                table: "FileBlacklist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_FileWhitelist_Users_UserId",
                table: "FileWhitelist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_UrlBlacklist_Users_UserId",
                table: "UrlBlacklist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_UrlWhitelist_Users_UserId",
                table: "UrlWhitelist",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // As with the other four tables, this key is re-added last, only after its column is
            // required again.
            migrationBuilder.AddForeignKey(
                name: "FK_UsbEntries_Users_UserId",
                table: "UsbEntries",
                column: "UserId",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
