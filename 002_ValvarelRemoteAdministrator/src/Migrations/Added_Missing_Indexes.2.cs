using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250426113634_Added_Missing_Indexes")]
    public partial class Added_Missing_Indexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-unique index on GroupPSCID, so duplicate group identifiers remain allowed; the
            // name must match the one Down drops.
            migrationBuilder.CreateIndex(
                name: "IX_ExchangeContactGroups_GroupPSCID",
                table: "ExchangeContactGroups",
                column: "GroupPSCID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops by the same name Up created, so rolling back only works against a schema where
            // Up ran.
            migrationBuilder.DropIndex(
                name: "IX_ExchangeContactGroups_GroupPSCID",
                table: "ExchangeContactGroups");
        }
    }
}
