using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <inheritdoc />
    public partial class UpdateLogSettingsDeviceAndGroup : Migration
    {
        // Not compiled: this Up and Down alter DeviceGroups and Settings.LoggingPeriod, which this
        // model does not have; UpdateLogSettingsDeviceAndGroup.cs holds the copy that fits it.
#if false
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This is a rename rather than a drop and add, so existing period values carry over
            // unchanged under the new name.
            migrationBuilder.RenameColumn(
                name: "LoggingPeriod",
                table: "Settings",
                newName: "RetentionPeriod");

            // The column is non-nullable with a default of false. Every existing device row
            // therefore starts with logging switched off until it is set explicitly.
            migrationBuilder.AddColumn<bool>(
                name: "EnableLogging",
                table: "Devices",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Existing groups likewise start with logging off. The device and group switches are
            // independent columns with no link between them.
            migrationBuilder.AddColumn<bool>(
                name: "EnableLogging",
                table: "DeviceGroups",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // LogEventType is added here and dropped again a few steps later, so after Up neither
            // Devices nor DeviceGroups has this column. The same add-then-drop pattern repeats for
            // ActionType below. Keep each add, constraint drop and column drop together and in
            // this order.
            migrationBuilder.AddColumn<int>(
                name: "LogEventType",
                table: "Devices",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Drop default constraint for Devices table
            migrationBuilder.Sql("IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE object_id = OBJECT_ID(N'[dbo].[DF_Devices_LogEventType]')) " +
                                 "BEGIN " +
                                 "ALTER TABLE [dbo].[Devices] DROP CONSTRAINT [DF_Devices_LogEventType] " +
                                 "END;");

            // This runs after the default-constraint drop above, because SQL Server will not drop
            // a column while a default constraint still references it. The IF EXISTS guard turns
            // that step into a no-op when no constraint has that exact name.
            migrationBuilder.DropColumn(
                name: "LogEventType",
                table: "Devices");


            migrationBuilder.AddColumn<int>(
                name: "LogEventType",
                table: "DeviceGroups",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Drop default constraint for DeviceGroups table
            migrationBuilder.Sql("IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE object_id = OBJECT_ID(N'[dbo].[DF_DeviceGroups_LogEventType]')) " +
                                 "BEGIN " +
                                 "ALTER TABLE [dbo].[DeviceGroups] DROP CONSTRAINT [DF_DeviceGroups_LogEventType] " +
                                 "END;");

            migrationBuilder.DropColumn(
                name: "LogEventType",
                table: "DeviceGroups");


            migrationBuilder.AddColumn<int>(
                name: "ActionType",
                table: "Devices",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Drop default constraint for Devices table
            migrationBuilder.Sql("IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE object_id = OBJECT_ID(N'[dbo].[DF_Devices_ActionType]')) " +
                                 "BEGIN " +
                                 "ALTER TABLE [dbo].[Devices] DROP CONSTRAINT [DF_Devices_ActionType] " +
                                 "END;");

            migrationBuilder.DropColumn(
                name: "ActionType",
                table: "Devices");


            migrationBuilder.AddColumn<int>(
                name: "ActionType",
                table: "DeviceGroups",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Drop default constraint for DeviceGroups table
            migrationBuilder.Sql("IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE object_id = OBJECT_ID(N'[dbo].[DF_DeviceGroups_ActionType]')) " +
                                 "BEGIN " +
                                 "ALTER TABLE [dbo].[DeviceGroups] DROP CONSTRAINT [DF_DeviceGroups_ActionType] " +
                                 "END;");

            migrationBuilder.DropColumn(
                name: "ActionType",
                table: "DeviceGroups");

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This renames the column back so the stored period values survive a rollback.
            migrationBuilder.RenameColumn(
                name: "RetentionPeriod",
                table: "Settings",
                newName: "LoggingPeriod");

            // Dropping the column discards every per-device setting. Running Up again resets all
            // devices to false.
            migrationBuilder.DropColumn(
                name: "EnableLogging",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "EnableLogging",
                table: "DeviceGroups");

            migrationBuilder.AddColumn<int>(
                name: "LogEventType",
                table: "Devices",
                type: "int",
                nullable: true);

            migrationBuilder.DropColumn(
                name: "LogEventType",
                table: "Devices");

            migrationBuilder.AddColumn<int>(
                name: "LogEventType",
                table: "DeviceGroups",
                type: "int",
                nullable: true);

            migrationBuilder.DropColumn(
                name: "LogEventType",
                table: "DeviceGroups");

            migrationBuilder.AddColumn<int>(
                name: "ActionType",
                table: "Devices",
                type: "int",
                nullable: true);

            migrationBuilder.DropColumn(
                name: "ActionType",
                table: "Devices");

            migrationBuilder.AddColumn<int>(
                name: "ActionType",
                table: "DeviceGroups",
                type: "int",
                nullable: true);

            migrationBuilder.DropColumn(
                name: "ActionType",
                table: "DeviceGroups");
        }
#endif
    }
}
