using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240705083934_AddIsInstallAppsOnNewDevicesForServers")]
    /// <inheritdoc />
    public partial class AddIsInstallAppsOnNewDevicesForServers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing ValvarelServers rows need a value when it is
            // added; the default of false leaves apps off for every server that existed before
            // this migration.
            migrationBuilder.AddColumn<bool>(
                name: "IsInstallAppsOnNewDevices",
                table: "ValvarelServers",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards each server's stored setting.
            migrationBuilder.DropColumn(
                name: "IsInstallAppsOnNewDevices",
                table: "ValvarelServers");
        }
    }
}
