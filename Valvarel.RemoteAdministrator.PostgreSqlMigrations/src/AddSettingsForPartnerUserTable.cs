/*
 * Migration that adds the SettingsForPartnerUser table to PostgreSQL. Up creates the table, links
 * it to Users through a foreign key and indexes that key. Down reverses it by dropping the table.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20240427210328_AddSettingsForPartnerUserTable")]
    public partial class AddSettingsForPartnerUserTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id and the two timestamp columns are required; every other column, including
            // UserId, accepts null, so a row may exist without an owning user.
            migrationBuilder.CreateTable(
                name: "SettingsForPartnerUser",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreateDttm = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreateByUser = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdateDttm = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdateByUser = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Id has no database default, so every insert must supply its own uuid.
                    table.PrimaryKey("PK_SettingsForPartnerUser", x => x.Id);
                    // No onDelete is given, so the default NoAction applies: deleting a Users row
                    // that is still referenced fails.
                    table.ForeignKey(
                        name: "FK_SettingsForPartnerUser_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // The index is not unique, so one user can own many settings rows.
            migrationBuilder.CreateIndex(
                name: "IX_SettingsForPartnerUser_UserId",
                table: "SettingsForPartnerUser",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key, foreign key and index, so no
            // separate drop steps are needed.
            migrationBuilder.DropTable(
                name: "SettingsForPartnerUser");
        }
    }
}
