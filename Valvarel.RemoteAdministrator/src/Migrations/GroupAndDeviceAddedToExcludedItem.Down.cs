/*
 * Rolls back this Entity Framework Core migration by dropping three tables, so any rows stored in
 * them are lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Valvarel.RemoteAdministrator.Migrations
{
    public partial class GroupAndDeviceAddedToExcludedItem : Migration
    {

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "DeviceExcludedItemList");

            migrationBuilder.DropTable(
                name: "GroupExcludedItemList");

            // ExcludePathAndExtensions is dropped last, after both list tables.
            migrationBuilder.DropTable(
                name: "ExcludePathAndExtensions");
        }
    }
}
