using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250426111155_UpdateDefaultThemeAndExpireForUsers")]
    public partial class UpdateDefaultThemeAndExpireForUsers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows still holding 0 change, so users that chose a theme or expiry keep it.
            migrationBuilder.UpdateData(
                table: "Users",
                keyColumns: new[] { "ThemeMode" },
                keyColumnTypes: new[] { "integer" },
                keyValues: new object[] { 0 },
                columns: new[] { "ThemeMode" },
                columnTypes: new[] { "integer" },
                values: new object[] { 1 });

            migrationBuilder.UpdateData(
                table: "Users",
                keyColumns: new[] { "ExpireTime" },
                keyColumnTypes: new[] { "integer" },
                keyValues: new object[] { 0 },
                columns: new[] { "ExpireTime" },
                columnTypes: new[] { "integer" },
                values: new object[] { 2 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.UpdateData(
                table: "Users",
                keyColumns: new[] { "ThemeMode" },
                keyColumnTypes: new[] { "integer" },
                keyValues: new object[] { 1 },
                columns: new[] { "ThemeMode" },
                columnTypes: new[] { "integer" },
                values: new object[] { 0 });

            migrationBuilder.UpdateData(
                table: "Users",
                keyColumns: new[] { "ExpireTime" },
                keyColumnTypes: new[] { "integer" },
                keyValues: new object[] { 2 },
                columns: new[] { "ExpireTime" },
                columnTypes: new[] { "integer" },
                values: new object[] { 0 });
        }
    }
}
