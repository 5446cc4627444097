#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable SA1507 // Code should not contain multiple blank lines in a row

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    using Valvarel.RemoteAdministrator.Models;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240718064120_LogSettingsDeviceAndGroup")]
    public partial class LogSettingsDeviceAndGroup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The keys and indexes on DeviceId and GroupId come with
            // UpdateLogSettingsDeviceAndGroup.
            migrationBuilder.CreateTable(
                name: "LogSettingsDeviceAndGroup",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true),
                    DeviceId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LogSettingsDeviceAndGroup", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LogSettingsDeviceAndGroup");
        }
    }
}
