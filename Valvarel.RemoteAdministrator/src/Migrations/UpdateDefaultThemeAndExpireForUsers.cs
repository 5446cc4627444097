/*
 * Rewrites stored values in the Users table as an Entity Framework Core migration, using raw SQL
 * rather than schema changes. Up moves rows still at 0 to new values, and Down maps those values
 * back to 0.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250424120131_UpdateDefaultThemeAndExpireForUsers")]
    public partial class UpdateDefaultThemeAndExpireForUsers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows whose ThemeMode is still 0 change, so a row at 0 becomes 1 and any other
            // value is kept.
            migrationBuilder.Sql("UPDATE Users SET ThemeMode = 1 WHERE ThemeMode = 0;");
            // ExpireTime follows the same pattern: 0 becomes 2, and every other value is left
            // untouched.
            migrationBuilder.Sql("UPDATE Users SET ExpireTime = 2 WHERE ExpireTime = 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            /// <summary>
            /// Same as above but in reverse
            /// </summary>
            migrationBuilder.Sql("UPDATE Users SET ThemeMode = 0 WHERE ThemeMode = 1;");
            /// <summary>
            /// Same as above but in reverse
            /// </summary>
            migrationBuilder.Sql("UPDATE Users SET ExpireTime = 0 WHERE ExpireTime = 2;");
        }
    }
}
