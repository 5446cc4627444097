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
            // Non-nullable, so existing Groups rows get 0 until a risk level is set.
            migrationBuilder.AddColumn<int>(
                name: "RiskLevel",
                table: "Groups",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored RiskLevel value; reapplying Up restores the column
            // with 0 only.
            migrationBuilder.DropColumn(
                name: "RiskLevel",
                table: "Groups");
        }
    }
}
