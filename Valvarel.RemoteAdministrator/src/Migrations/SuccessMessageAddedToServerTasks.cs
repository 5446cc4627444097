/*
 * Entity Framework Core migration that adds a nullable SuccessMessage string column to the
 * ServerTasks table, with Down removing it again so the two steps undo each other.
 */
#nullable disable

using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20220908083340_SuccessMessageAddedToServerTasks")]
    public partial class SuccessMessageAddedToServerTasks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows take null and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "SuccessMessage",
                table: "ServerTasks",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any success messages already stored.
            migrationBuilder.DropColumn(
                name: "SuccessMessage",
                table: "ServerTasks");
        }
    }
}
