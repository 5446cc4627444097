using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    public partial class AddFirewallLogs : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting this migration drops these three tables, and every row in them is lost;
            // running Up again recreates them empty.
            migrationBuilder.DropTable(
                name: "DeviceUsers");

            migrationBuilder.DropTable(
                name: "FirewallLogs");

            migrationBuilder.DropTable(
                name: "IoCLogs");

            // Dropping the column discards each policy's Version value.
            migrationBuilder.DropColumn(
                name: "Version",
                table: "Policies");
        }
    }
}
