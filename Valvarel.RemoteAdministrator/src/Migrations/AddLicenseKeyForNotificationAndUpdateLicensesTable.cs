#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Valvarel.RemoteAdministrator.Models;

    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20230518072354_AddLicenseKeyForNotificationAndUpdateLicensesTable")]
    public partial class AddLicenseKeyForNotificationAndUpdateLicensesTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "LicenseKey",
                table: "Notifications",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "AvailableLicenseCount",
                table: "Licenses",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LicenseKey",
                table: "Notifications");

            migrationBuilder.DropColumn(
                name: "AvailableLicenseCount",
                table: "Licenses");
        }
    }
}
