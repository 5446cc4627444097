/*
 * An Entity Framework Core migration for ValvarelDbContext: Up adds two nullable nvarchar(max)
 * string columns to the ScheduledTaskProperties table, and Down drops the same two columns to undo
 * it.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230703065127_AddArgumentsForWhenFailedAndWhenSuccess")]
    public partial class AddArgumentsForWhenFailedAndWhenSuccess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, rows already in the table get NULL here, so no
            // default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "ArgumentsForWhenFailed",
                table: "ScheduledTaskProperties",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ArgumentsForWhenSuccess",
                table: "ScheduledTaskProperties",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "ArgumentsForWhenFailed",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "ArgumentsForWhenSuccess",
                table: "ScheduledTaskProperties");
        }
    }
}
