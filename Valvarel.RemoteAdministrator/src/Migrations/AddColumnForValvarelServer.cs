#nullable disable

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250122111453_AddColumnForValvarelServer")]
    public partial class AddColumnForValvarelServer : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing ValvarelServers rows get the column without a default value;
            // rows added before this migration keep UpdateServerId null until set.
            migrationBuilder.AddColumn<string>(
                name: "UpdateServerId",
                table: "ValvarelServers",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored UpdateServerId values, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "UpdateServerId",
                table: "ValvarelServers");
        }
    }
}
