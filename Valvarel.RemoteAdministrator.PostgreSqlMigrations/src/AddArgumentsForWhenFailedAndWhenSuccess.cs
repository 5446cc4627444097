/*
 * Entity Framework Core migration that adds two optional text columns to the
 * ScheduledTaskProperties table on upgrade and drops the same two columns on rollback, so Up and
 * Down must name the same columns and table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Models.ValvarelDbContext))]
    [Migration("20230703132036_AddArgumentsForWhenFailedAndWhenSuccess")]
    public partial class AddArgumentsForWhenFailedAndWhenSuccess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default value, so rows that already exist get null in this column
            // and the add succeeds on a populated table.
            migrationBuilder.AddColumn<string>(
                name: "ArgumentsForWhenFailed",
                table: "ScheduledTaskProperties",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ArgumentsForWhenSuccess",
                table: "ScheduledTaskProperties",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns, and running Up again recreates
            // them empty.
            migrationBuilder.DropColumn(
                name: "ArgumentsForWhenFailed",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "ArgumentsForWhenSuccess",
                table: "ScheduledTaskProperties");
        }
    }
}
