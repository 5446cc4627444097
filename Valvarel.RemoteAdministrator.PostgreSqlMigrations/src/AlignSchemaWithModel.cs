using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.PostgreSqlMigrations.Migrations
{
    /// <summary>
    /// Brings the schema to the model: the user, token and server columns that no earlier
    /// PostgreSQL migration made, and the columns of SettingsForPartnerUser, UsbBlacklistEntries
    /// and ExternalMediaLogs, which were made with other names than the model maps. Columns with
    /// the same meaning are renamed so their data stays; the others are dropped and added.
    /// </summary>
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20261213172256_AlignSchemaWithModel")]
    public partial class AlignSchemaWithModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "LastPasswordChange",
                table: "Users",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsSingleSession",
                table: "Users",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "LoginUserRestriction",
                table: "Users",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "Users",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "ReactivateDate",
                table: "Users",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "Is2FAEnabled",
                table: "Users",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsVerified",
                table: "Users",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsUsed",
                table: "UserTokens",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "UpdateServerId",
                table: "ValvarelServers",
                type: "text",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "CreateDttm",
                table: "SettingsForPartnerUser",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreateByUser",
                table: "SettingsForPartnerUser",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "UpdateDttm",
                table: "SettingsForPartnerUser",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "UpdateByUser",
                table: "SettingsForPartnerUser",
                newName: "ModifedByUserId");

            migrationBuilder.DropColumn(
                name: "Name",
                table: "SettingsForPartnerUser");

            migrationBuilder.AddColumn<string>(
                name: "Value",
                table: "SettingsForPartnerUser",
                type: "text",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "CreateDate",
                table: "UsbBlacklistEntries",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "UpdateDate",
                table: "UsbBlacklistEntries",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "DeviceModelDescription",
                table: "UsbBlacklistEntries",
                newName: "Description");

            migrationBuilder.RenameColumn(
                name: "VendorName",
                table: "UsbBlacklistEntries",
                newName: "Vendor");

            migrationBuilder.RenameColumn(
                name: "DeviceModelName",
                table: "UsbBlacklistEntries",
                newName: "Model");

            migrationBuilder.DropColumn(
                name: "AuthorizationPeriodEntityId",
                table: "UsbBlacklistEntries");

            migrationBuilder.DropColumn(
                name: "UsbVendorEntityId",
                table: "UsbBlacklistEntries");

            migrationBuilder.DropColumn(
                name: "DeviceModelDefinition",
                table: "UsbBlacklistEntries");

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedByUserId",
                table: "UsbBlacklistEntries",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ModifedByUserId",
                table: "UsbBlacklistEntries",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SerialNumber",
                table: "UsbBlacklistEntries",
                type: "text",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "CreateDate",
                table: "ExternalMediaLogs",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "ActiveUserName",
                table: "ExternalMediaLogs",
                newName: "ActiveUser");

            migrationBuilder.RenameColumn(
                name: "DevicePlugCreateTime",
                table: "ExternalMediaLogs",
                newName: "AddedDate");

            migrationBuilder.RenameColumn(
                name: "DeviceModelName",
                table: "ExternalMediaLogs",
                newName: "Model");

            migrationBuilder.DropColumn(
                name: "VendorID",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "DeviceModelDefinition",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "UserName",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "FileOperationDate",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "FileOperationType",
                table: "ExternalMediaLogs");

            migrationBuilder.AddColumn<Guid>(
                name: "LogId",
                table: "ExternalMediaLogs",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<string>(
                name: "IpAddress",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DriveSerialNumber",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DriveName",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Vendor",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "RemovedDate",
                table: "ExternalMediaLogs",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<int>(
                name: "Status",
                table: "ExternalMediaLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped columns come back empty.
            migrationBuilder.DropColumn(
                name: "Status",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "RemovedDate",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "Vendor",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "DriveName",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "DriveSerialNumber",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "IpAddress",
                table: "ExternalMediaLogs");

            migrationBuilder.DropColumn(
                name: "LogId",
                table: "ExternalMediaLogs");

            migrationBuilder.AddColumn<int>(
                name: "FileOperationType",
                table: "ExternalMediaLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "FileOperationDate",
                table: "ExternalMediaLogs",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<string>(
                name: "UserName",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DeviceModelDefinition",
                table: "ExternalMediaLogs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "VendorID",
                table: "ExternalMediaLogs",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.RenameColumn(
                name: "Model",
                table: "ExternalMediaLogs",
                newName: "DeviceModelName");

            migrationBuilder.RenameColumn(
                name: "AddedDate",
                table: "ExternalMediaLogs",
                newName: "DevicePlugCreateTime");

            migrationBuilder.RenameColumn(
                name: "ActiveUser",
                table: "ExternalMediaLogs",
                newName: "ActiveUserName");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "ExternalMediaLogs",
                newName: "CreateDate");

            migrationBuilder.DropColumn(
                name: "SerialNumber",
                table: "UsbBlacklistEntries");

            migrationBuilder.DropColumn(
                name: "ModifedByUserId",
                table: "UsbBlacklistEntries");

            migrationBuilder.DropColumn(
                name: "CreatedByUserId",
                table: "UsbBlacklistEntries");

            migrationBuilder.AddColumn<string>(
                name: "DeviceModelDefinition",
                table: "UsbBlacklistEntries",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UsbVendorEntityId",
                table: "UsbBlacklistEntries",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "AuthorizationPeriodEntityId",
                table: "UsbBlacklistEntries",
                type: "uuid",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "Model",
                table: "UsbBlacklistEntries",
                newName: "DeviceModelName");

            migrationBuilder.RenameColumn(
                name: "Vendor",
                table: "UsbBlacklistEntries",
                newName: "VendorName");

            migrationBuilder.RenameColumn(
                name: "Description",
                table: "UsbBlacklistEntries",
                newName: "DeviceModelDescription");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "UsbBlacklistEntries",
                newName: "UpdateDate");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "UsbBlacklistEntries",
                newName: "CreateDate");

            migrationBuilder.DropColumn(
                name: "Value",
                table: "SettingsForPartnerUser");

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "SettingsForPartnerUser",
                type: "text",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "SettingsForPartnerUser",
                newName: "UpdateByUser");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "SettingsForPartnerUser",
                newName: "UpdateDttm");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "SettingsForPartnerUser",
                newName: "CreateByUser");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "SettingsForPartnerUser",
                newName: "CreateDttm");

            migrationBuilder.DropColumn(
                name: "UpdateServerId",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "IsUsed",
                table: "UserTokens");

            migrationBuilder.DropColumn(
                name: "IsVerified",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "Is2FAEnabled",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "ReactivateDate",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "LoginUserRestriction",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "IsSingleSession",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "LastPasswordChange",
                table: "Users");
        }
    }
}
