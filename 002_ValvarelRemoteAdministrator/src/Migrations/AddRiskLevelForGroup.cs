using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240708132754_AddRiskLevelForGroup")]
    public partial class AddRiskLevelForGroup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing ApplicationGroups rows need no default value; they read back as
            // null until a risk level is set.
            migrationBuilder.AddColumn<int>(
                name: "RiskLevelForTesting",
                table: "ApplicationGroups",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored RiskLevelForTesting value; reapplying Up restores
            // the column with nulls only.
            migrationBuilder.DropColumn(
                name: "RiskLevelForTesting",
                table: "ApplicationGroups");
        }
    }
}
