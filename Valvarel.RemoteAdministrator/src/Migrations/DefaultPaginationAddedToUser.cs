/*
 * Adds an integer DefaultPagination column to the Users table when applied, and drops it again
 * when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(Models.ValvarelDbContext))]
    [Migration("20220103135617_DefaultPaginationAddedToUser")]
    public partial class DefaultPaginationAddedToUser : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is created non-nullable, so rows already in Users are filled with 1.
            migrationBuilder.AddColumn<int>("DefaultPagination", "Users", defaultValue: 1);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored value, and re-applying Up resets all users to 1.
            migrationBuilder.DropColumn("DefaultPagination", "Users");
        }
    }
}
