/*
 * Adds two non-nullable columns, a long ModificationTime and an int RepeatCount, to the
 * ExceptionLogs table, and Down removes them again so the migration can be reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220603080244_RepeatCountAndModificationAddedToExceptionLogs")]
    public partial class RepeatCountAndModificationAddedToExceptionLogs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column needs a value for rows that already exist, so each existing
            // row gets 0 here.
            migrationBuilder.AddColumn<long>(
                name: "ModificationTime",
                table: "ExceptionLogs",
                nullable: false,
                defaultValue: 0L);

            // Existing rows get 1 rather than 0.
            migrationBuilder.AddColumn<int>(
                name: "RepeatCount",
                table: "ExceptionLogs",
                nullable: false,
                defaultValue: 1);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns deletes whatever values they held.
            migrationBuilder.DropColumn(
                name: "ModificationTime",
                table: "ExceptionLogs");

            migrationBuilder.DropColumn(
                name: "RepeatCount",
                table: "ExceptionLogs");
        }
    }
}
