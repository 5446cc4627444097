/*
 * Reverts the PFRuleAdded migration by dropping three tables: DevicePFRuleEntries,
 * GroupPFRuleEntries, then PFRules.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class PFRuleAdded : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DevicePFRuleEntries");

            migrationBuilder.DropTable(
                name: "GroupPFRuleEntries");

            // PFRules is dropped last because migration operations run in the order they are
            // listed, after both entry tables are gone.
            migrationBuilder.DropTable(
                name: "PFRules");
        }
    }
}
