/*
 * Adds four non-nullable integer columns to the ScheduledTaskProperties table when applied and
 * removes them when rolled back. Up and Down name the same four columns on the same table, so
 * running Up then Down leaves the schema as it was.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20221228070436_NewTimeTypesAddedToScheduledTasks")]
    public partial class NewTimeTypesAddedToScheduledTasks : Migration
    {
        #region Methods

        /// <summary>
        /// The DbContext and Migration attributes tie this step to ValvarelDbContext and order it by
        /// its timestamped id among the other migrations.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0 here because the column is non-nullable and every row already in
            // the table must hold a value.
            migrationBuilder.AddColumn<int>(
                name: "ThreatCount",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "ThreatDetectionMinute",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);

            // Rows created before this step hold 0 here as well.
            migrationBuilder.AddColumn<int>(
                name: "WhenTaskFailedValue",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "WhenTaskSucceedValue",
                table: "ScheduledTaskProperties",
                nullable: false,
                defaultValue: 0);
        }

        /// <summary>
        /// Reverses Up, so it must drop exactly the columns Up added.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in the column; applying Up again restores it
            // with every row set to 0.
            migrationBuilder.DropColumn(
                name: "ThreatCount",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "ThreatDetectionMinute",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "WhenTaskFailedValue",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "WhenTaskSucceedValue",
                table: "ScheduledTaskProperties");
        }

        #endregion
    }
}
