/*
 * An Entity Framework Core migration that adds port-forwarding style rule storage to the schema: a
 * PFRules table, plus two link tables that attach each rule to devices and to groups. The rule
 * table is created first because both link tables declare foreign keys to it. Indexes on every
 * link column are added last, once the tables they index exist.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20210713114101_PFRuleAdded")]
    public partial class PFRuleAdded : Migration
    {
        /// <summary>
        /// Creates the tables in dependency order, with the parent first, then the link tables that
        /// reference it, then their indexes; reordering the CreateTable calls would make the
        /// foreign key creation fail.
        /// </summary>
        protected override void Up( MigrationBuilder migrationBuilder )
        {
            // Only Name, the adapter and address columns, and CreatorId and ModifierId accept
            // nulls; every int, bool and DateTime column is non-null, so an insert must supply all
            // of them. CreatorId and ModifierId get no foreign key here, so the database does not
            // check that they match any row.
            migrationBuilder.CreateTable(
                name: "PFRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    IsActive = table.Column<bool>(nullable: false),
                    Type = table.Column<int>(nullable: false),
                    Protocol = table.Column<int>(nullable: false),
                    SourcePort = table.Column<int>(nullable: false),
                    TargetPort = table.Column<int>(nullable: false),
                    ServerAdapter = table.Column<string>(nullable: true),
                    TargetAddress = table.Column<string>(nullable: true),
                    ClientAdapter = table.Column<string>(nullable: true),
                    TargetClientAddress = table.Column<string>(nullable: true),
                    SourceAddress = table.Column<string>(nullable: true),
                    ClientSourceAddress = table.Column<string>(nullable: true),
                    Priority = table.Column<int>(nullable: false),
                    DateCreated = table.Column<DateTime>(nullable: false),
                    CreatorId = table.Column<Guid>(nullable: true),
                    DateModified = table.Column<DateTime>(nullable: false),
                    ModifierId = table.Column<Guid>(nullable: true),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PFRules", x => x.Id);
                });

            // The surrogate Id is the key rather than the (PFRuleId, DeviceId) pair, and no unique
            // constraint is added, so the schema itself allows the same rule and device to be
            // linked twice.
            migrationBuilder.CreateTable(
                name: "DevicePFRuleEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    PFRuleId = table.Column<Guid>(nullable: false),
                    DeviceId = table.Column<Guid>(nullable: false),

                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DevicePFRuleEntries", x => x.Id);
                    // The Devices table with an Id column must already exist when this runs. With
                    // cascade, deleting a device also deletes its link rows.
                    table.ForeignKey(
                        name: "FK_DevicePFRuleEntries_Devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "Devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a rule likewise removes its device links, so no link row is left
                    // pointing at a missing rule.
                    table.ForeignKey(
                        name: "FK_DevicePFRuleEntries_PFRules_PFRuleId",
                        column: x => x.PFRuleId,
                        principalTable: "PFRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape as the device link table, with groups in place of devices and the same
            // duplicate-pair allowance.
            migrationBuilder.CreateTable(
                name: "GroupPFRuleEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    PFRuleId = table.Column<Guid>(nullable: false),
                    GroupId = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupPFRuleEntries", x => x.Id);
                    // Requires an existing Groups table; deleting a group cascades to its link
                    // rows, just as deleting a rule does in the next key.
                    table.ForeignKey(
                        name: "FK_GroupPFRuleEntries_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GroupPFRuleEntries_PFRules_PFRuleId",
                        column: x => x.PFRuleId,
                        principalTable: "PFRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One index per foreign key column serves lookups in both directions, for example all
            // rules of one device or all devices of one rule, and lets cascading deletes find the
            // affected rows without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_DevicePFRuleEntries_DeviceId",
                table: "DevicePFRuleEntries",
                column: "DeviceId");

            migrationBuilder.CreateIndex(
                name: "IX_DevicePFRuleEntries_PFRuleId",
                table: "DevicePFRuleEntries",
                column: "PFRuleId");

            // Same pair of indexes for the group link table, covering GroupId here and PFRuleId
            // next.
            migrationBuilder.CreateIndex(
                name: "IX_GroupPFRuleEntries_GroupId",
                table: "GroupPFRuleEntries",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupPFRuleEntries_PFRuleId",
                table: "GroupPFRuleEntries",
                column: "PFRuleId");
        }
    }
}
