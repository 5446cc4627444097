/*
 * An Entity Framework Core schema migration that adds two columns to the ScheduledTaskProperties
 * table in Up and drops them again in Down, so the migration can be applied and rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Migration("20220821132250_AppNameAndReportExportTypeAddedToScheduledTaskProperties")]
    public partial class AppNameAndReportExportTypeAddedToScheduledTaskProperties : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable text column, so existing rows take null.
            migrationBuilder.AddColumn<string>(
                name: "AppName",
                table: "ScheduledTaskProperties",
                nullable: true);

            // A non-nullable column needs a default for existing rows, which get 0.
            migrationBuilder.AddColumn<int>(
                name: "ReportExportType",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns.
            migrationBuilder.DropColumn(
                name: "AppName",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "ReportExportType",
                table: "ScheduledTaskProperties");
        }
    }
}
