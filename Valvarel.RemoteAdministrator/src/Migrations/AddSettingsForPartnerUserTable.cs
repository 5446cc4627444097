/*
 * Entity Framework Core migration that adds a table of per-user settings rows, each with audit
 * columns, an optional link to a Users row and a free-text Value; Down drops the table again.
 */
#pragma warning disable IDE0160
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20240427210328_AddSettingsForPartnerUserTable")]
    public partial class AddSettingsForPartnerUserTable : Migration
    {
        public AddSettingsForPartnerUserTable()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UserId is nullable, so a settings row can exist without any user, and Id has no
            // default, so the application must supply the Guid.
            migrationBuilder.CreateTable(
                name: "SettingsForPartnerUser",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Value = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SettingsForPartnerUser", x => x.Id);
                    // No delete action is given, so the database refuses to delete a Users row
                    // that still has settings rows pointing at it.
                    table.ForeignKey(
                        name: "FK_SettingsForPartnerUser_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            // The index is not unique, so one user may own several settings rows; it speeds
            // lookups by user.
            migrationBuilder.CreateIndex(
                name: "IX_SettingsForPartnerUser_UserId",
                table: "SettingsForPartnerUser",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key, foreign key, index and all stored settings
            // values.
            migrationBuilder.DropTable(
                name: "SettingsForPartnerUser");
        }
    }
}
