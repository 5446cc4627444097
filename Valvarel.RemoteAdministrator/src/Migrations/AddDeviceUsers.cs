/*
 * An Entity Framework Core migration bound to ValvarelDbContext by its attributes; Up and Down add
 * no operations, so applying or reverting it leaves the schema unchanged.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250326104344_AddDeviceUsers")]
    public partial class AddDeviceUsers : Migration
    {
        /// <summary>
        /// The constructor has no parameters, so EF Core can create the migration when it finds it
        /// through its attributes.
        /// </summary>
        public AddDeviceUsers()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
