using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class Added_Missing_Indexes : Migration
    {
        // Not compiled: this Up and Down index ExchangeContactGroups, a table this model does not
        // have; Added_Missing_Indexes.cs holds the copy that fits it.
#if false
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
#endif
    }
}
