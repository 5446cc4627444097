/*
 * Entity Framework Core migration that adds a required boolean IsUsed column to the UserTokens
 * table, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20250108093000_AddIsUsedToUserTokens")]
    public partial class AddIsUsedToUserTokens : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, which a non-nullable column requires;
            // "bit" is the SQL Server boolean type.
            migrationBuilder.AddColumn<bool>(
                name: "IsUsed",
                table: "UserTokens",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every IsUsed value stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IsUsed",
                table: "UserTokens");
        }
    }
}
