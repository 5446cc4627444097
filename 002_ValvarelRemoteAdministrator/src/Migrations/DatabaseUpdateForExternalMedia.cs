using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class DatabaseUpdateForExternalMedia : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes all stored external media activity and blocked USB device rows,
            // and re-applying the migration does not restore them.
            migrationBuilder.DropTable(
                name: "ExternalMediaLogs");

            migrationBuilder.DropTable(
                name: "UsbBlacklistEntries");

            // These seven columns hold each USB entry's authorized time window. Dropping them
            // discards every configured window, so entries keep no time restriction after
            // rollback.
            migrationBuilder.DropColumn(
                name: "EndHour",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "EndMinute",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "IsAllDay",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "IsAuthorizationPeriodEnable",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "StartHour",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "StartMinute",
                table: "UsbEntries");

            migrationBuilder.DropColumn(
                name: "SumOfDayIds",
                table: "UsbEntries");
        }
    }
}
