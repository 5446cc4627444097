/*
 * Schema migration for the ValvarelDbContext model that adds two non-nullable integer columns, Day
 * and EventType, to the ScheduledTaskProperties table in Up and removes them in Down.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221130063130_AddSchduledTaskTimeType")]
    public partial class AddSchduledTaskTimeType : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are non-nullable, so rows that already exist get the default of 0.
            migrationBuilder.AddColumn<int>(
                name: "Day",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EventType",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them since Up ran.
            migrationBuilder.DropColumn(
                name: "Day",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "EventType",
                table: "ScheduledTaskProperties");
        }
    }
}
