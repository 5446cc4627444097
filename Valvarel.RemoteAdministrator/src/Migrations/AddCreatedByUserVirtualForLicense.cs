using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Valvarel.RemoteAdministrator.Models.ValvarelDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20230522093015_AddCreatedByUserVirtualForLicense")]
    public partial class AddCreatedByUserVirtualForLicense : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_Licenses_CreatedByUserId",
                table: "Licenses",
                column: "CreatedByUserId");

            migrationBuilder.AddForeignKey(
                name: "FK_Licenses_Users_CreatedByUserId",
                table: "Licenses",
                column: "CreatedByUserId",
                principalTable: "Users",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Licenses_Users_CreatedByUserId",
                table: "Licenses");

            migrationBuilder.DropIndex(
                name: "IX_Licenses_CreatedByUserId",
                table: "Licenses");
        }
    }
}
