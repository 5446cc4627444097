/*
 * Changes a PostgreSQL schema through an Entity Framework Core migration. Up creates three tables:
 * DeviceUsers is tied to Devices, and FirewallLogs and IoCLogs are tied to Agents. Up also indexes
 * each foreign key column and adds a nullable Version text column to Policies. Down removes those
 * four objects again. The Devices and Agents tables must already exist before Up runs, because the
 * new foreign keys reference their Id columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    public partial class AddFirewallLogs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column except Username is non-null with no database default, so each insert
            // must supply Id, DeviceId and LastSeenTime itself.
            migrationBuilder.CreateTable(
                name: "DeviceUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DeviceId = table.Column<Guid>(type: "uuid", nullable: false),
                    Username = table.Column<string>(type: "text", nullable: true),
                    LastSeenTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceUsers", x => x.Id);
                    // Cascade means deleting a Devices row also deletes all DeviceUsers rows
                    // pointing at it, so no user row is left with a dangling DeviceId.
                    table.ForeignKey(
                        name: "FK_DeviceUsers_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign key columns by itself, so this index serves
            // lookups of users by device and the cascade delete from Devices.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceUsers_DeviceId",
                table: "DeviceUsers",
                column: "DeviceId");

            // Ports and addresses are stored as free text rather than numbers, so the database
            // keeps whatever string is written. PFRuleProtocolType and IsOutbound are non-null and
            // must be given on every insert, while UniqueId may be null.
            migrationBuilder.CreateTable(
                name: "FirewallLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AgentId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PFRuleName = table.Column<string>(type: "text", nullable: true),
                    LocalPort = table.Column<string>(type: "text", nullable: true),
                    RemotePort = table.Column<string>(type: "text", nullable: true),
                    LocalAddress = table.Column<string>(type: "text", nullable: true),
                    RemoteAddress = table.Column<string>(type: "text", nullable: true),
                    ApplicationPath = table.Column<string>(type: "text", nullable: true),
                    PFRuleProtocolType = table.Column<int>(type: "integer", nullable: false),
                    IsOutbound = table.Column<bool>(type: "boolean", nullable: false),
                    UniqueId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FirewallLogs", x => x.Id);
                    // Same cascade rule as for devices: removing an Agents row removes every
                    // firewall log row that belongs to that agent.
                    table.ForeignKey(
                        name: "FK_FirewallLogs_Agents_AgentId",
                        column: x => x.AgentId,
                        principalTable: "Agents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes AgentId so per-agent log queries and the cascade delete from Agents can find
            // rows without scanning the whole log table.
            migrationBuilder.CreateIndex(
                name: "IX_FirewallLogs_AgentId",
                table: "FirewallLogs",
                column: "AgentId");

            // Keyed like FirewallLogs: one agent per row, with cascade delete and an indexed
            // AgentId. Size is bigint, so it can hold values above the 32-bit range. IoCType and
            // Action are plain integers with no check constraint, so the database accepts any
            // value in them.
            migrationBuilder.CreateTable(
                name: "IoCLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AgentId = table.Column<Guid>(type: "uuid", nullable: false),
                    UniqueId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IoCType = table.Column<int>(type: "integer", nullable: false),
                    Fingerprint = table.Column<string>(type: "text", nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    Url = table.Column<string>(type: "text", nullable: true),
                    FilePath = table.Column<string>(type: "text", nullable: true),
                    Process = table.Column<string>(type: "text", nullable: true),
                    Location = table.Column<string>(type: "text", nullable: true),
                    Action = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IoCLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_IoCLogs_Agents_AgentId",
                        column: x => x.AgentId,
                        principalTable: "Agents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_IoCLogs_AgentId",
                table: "IoCLogs",
                column: "AgentId");

            // Because the column is nullable and has no default, existing Policies rows simply get
            // NULL in Version.
            migrationBuilder.AddColumn<string>(
                name: "Version",
                table: "Policies",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in PostgreSQL also drops its indexes and the foreign keys it owns,
            // so no DropIndex calls are needed. The three tables do not reference one another, so
            // their drop order does not matter.
            migrationBuilder.DropTable(
                name: "DeviceUsers");

            migrationBuilder.DropTable(
                name: "FirewallLogs");

            migrationBuilder.DropTable(
                name: "IoCLogs");

            // Any values written to Version after Up ran are lost here; running Up again recreates
            // the column empty.
            migrationBuilder.DropColumn(
                name: "Version",
                table: "Policies");
        }
    }
}
