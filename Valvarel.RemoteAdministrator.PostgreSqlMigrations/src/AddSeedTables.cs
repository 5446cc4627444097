using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <summary>
    /// The tables that DbInitializer seeds at start and no earlier migration made: the device
    /// grouping attributes, group-to-threat links, report criteria and the reports of scheduled
    /// tasks.
    /// </summary>
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20261213175103_AddSeedTables")]
    public partial class AddSeedTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "GroupingAttributes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    DisplayType = table.Column<string>(type: "text", nullable: true),
                    Ordinal = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupingAttributes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "GroupToThreats",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    ThreatId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupToThreats", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ReportCriterias",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserName = table.Column<string>(type: "text", nullable: true),
                    DeliveryType_Email = table.Column<bool>(type: "boolean", nullable: true),
                    DeliveryType_SaveToFile = table.Column<bool>(type: "boolean", nullable: true),
                    FileFormat = table.Column<string>(type: "text", nullable: true),
                    IsForExecutiveSummary = table.Column<bool>(type: "boolean", nullable: false),
                    IsMultipleGroupFilter = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    ReportType = table.Column<long>(type: "bigint", nullable: false),
                    SelectedGroupID = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<bool>(type: "boolean", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportCriterias", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ScheduledTaskReports",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ScheduledTaskId = table.Column<Guid>(type: "uuid", nullable: false),
                    MainReportCriteriasId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledTaskReports", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ScheduledTaskReports_ReportCriterias_MainReportCriteriasId",
                        column: x => x.MainReportCriteriasId,
                        principalTable: "ReportCriterias",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTaskReports_MainReportCriteriasId",
                table: "ScheduledTaskReports",
                column: "MainReportCriteriasId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "GroupingAttributes");

            migrationBuilder.DropTable(
                name: "GroupToThreats");

            migrationBuilder.DropTable(
                name: "ScheduledTaskReports");

            migrationBuilder.DropTable(
                name: "ReportCriterias");
        }
    }
}
