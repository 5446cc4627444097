using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;

#nullable disable

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <summary>
    /// Brings the schema to the model: the tables and columns that no earlier SQL Server migration
    /// made, and the columns that earlier migrations made under other names or types. Columns with
    /// the same meaning are renamed so their data stays; the others are dropped and added.
    /// </summary>
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250501093000_AlignSchemaWithModel")]
    public partial class AlignSchemaWithModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsPersonalFirewallActive",
                table: "Agents",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsRealtimeProtectionEnabled",
                table: "Agents",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "RiskLevel",
                table: "Agents",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AlterColumn<long>(
                name: "HostAddress",
                table: "Agents",
                type: "bigint",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DeviceName",
                table: "AgentSubtasks",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AlterColumn<Guid>(
                name: "AgentId",
                table: "AgentSubtasks",
                type: "uniqueidentifier",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.RenameColumn(
                name: "CreateDate",
                table: "CLLogs",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "UpdateDate",
                table: "CLLogs",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "UpdateUserId",
                table: "CLLogs",
                newName: "ModifedByUserId");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "CLLogs");

            migrationBuilder.DropColumn(
                name: "LogType",
                table: "CLLogs");

            migrationBuilder.DropColumn(
                name: "LineType",
                table: "CLLogs");

            migrationBuilder.AddColumn<string>(
                name: "Application",
                table: "CLLogs",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Command",
                table: "CLLogs",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedByUserId",
                table: "CLLogs",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedByUserId",
                table: "CsnProperties",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ModifedByUserId",
                table: "CsnProperties",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ModificationTime",
                table: "CsnProperties",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.RenameColumn(
                name: "CreatedAt",
                table: "DeviceBlackAndWhitelist",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreatedById",
                table: "DeviceBlackAndWhitelist",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "ModifiedAt",
                table: "DeviceBlackAndWhitelist",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "ModifiedById",
                table: "DeviceBlackAndWhitelist",
                newName: "ModifedByUserId");

            migrationBuilder.RenameColumn(
                name: "CreatedDateTime",
                table: "DeviceExcludedItemList",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreatedUserId",
                table: "DeviceExcludedItemList",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "LastModifiedDateTime",
                table: "DeviceExcludedItemList",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "LastModifierUserId",
                table: "DeviceExcludedItemList",
                newName: "ModifedByUserId");

            migrationBuilder.AddColumn<string>(
                name: "CpuBrand",
                table: "Devices",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CpuVendor",
                table: "Devices",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Nickname",
                table: "Devices",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OldHostAddress",
                table: "Devices",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProcessorCount",
                table: "Devices",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AlterColumn<long>(
                name: "HostAddress",
                table: "Devices",
                type: "bigint",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.RenameColumn(
                name: "CreatedDateTime",
                table: "ExcludePathAndExtensions",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreatedUserId",
                table: "ExcludePathAndExtensions",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "LastModifiedDateTime",
                table: "ExcludePathAndExtensions",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "LastModifierUserId",
                table: "ExcludePathAndExtensions",
                newName: "ModifedByUserId");

            migrationBuilder.DropColumn(
                name: "Path",
                table: "ExcludePathAndExtensions");

            migrationBuilder.DropColumn(
                name: "Extentions",
                table: "ExcludePathAndExtensions");

            migrationBuilder.AddColumn<string>(
                name: "ExcludeName",
                table: "ExcludePathAndExtensions",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExcludeType",
                table: "ExcludePathAndExtensions",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "CreatedDateTime",
                table: "FileIntegrities",
                newName: "CreationTime");

            migrationBuilder.DropColumn(
                name: "FileName",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "ExeDotNet",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "BaseLine",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "StatusId",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "ChangedDateTime",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "ChangedKind",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "CreatedKind",
                table: "FileIntegrities");

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedByUserId",
                table: "FileIntegrities",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileHash",
                table: "FileIntegrities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FilePath",
                table: "FileIntegrities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ModifedByUserId",
                table: "FileIntegrities",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ModificationTime",
                table: "FileIntegrities",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<string>(
                name: "SerialNumber",
                table: "FileIntegrities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsSentToSysLog",
                table: "FileScanLogEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.RenameColumn(
                name: "CreatedAt",
                table: "GroupBlackAndWhitelist",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreatedById",
                table: "GroupBlackAndWhitelist",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "ModifiedAt",
                table: "GroupBlackAndWhitelist",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "ModifiedById",
                table: "GroupBlackAndWhitelist",
                newName: "ModifedByUserId");

            migrationBuilder.RenameColumn(
                name: "CreatedDateTime",
                table: "GroupExcludedItemList",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreatedUserId",
                table: "GroupExcludedItemList",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "LastModifiedDateTime",
                table: "GroupExcludedItemList",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "LastModifierUserId",
                table: "GroupExcludedItemList",
                newName: "ModifedByUserId");

            migrationBuilder.AddColumn<long>(
                name: "IpFrom",
                table: "Groups",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "IpTo",
                table: "Groups",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Parameters",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AlterColumn<string>(
                name: "Description",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "DistinguishedName",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "Subnet",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.DropColumn(
                name: "Level",
                table: "IoCList");

            migrationBuilder.RenameColumn(
                name: "DateCreated",
                table: "PFRules",
                newName: "CreationTime");

            migrationBuilder.RenameColumn(
                name: "CreatorId",
                table: "PFRules",
                newName: "CreatedByUserId");

            migrationBuilder.RenameColumn(
                name: "DateModified",
                table: "PFRules",
                newName: "ModificationTime");

            migrationBuilder.RenameColumn(
                name: "ModifierId",
                table: "PFRules",
                newName: "ModifedByUserId");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "Protocol",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "SourcePort",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "TargetPort",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "ServerAdapter",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "TargetAddress",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "ClientAdapter",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "TargetClientAddress",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "SourceAddress",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "ClientSourceAddress",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "Priority",
                table: "PFRules");

            migrationBuilder.AddColumn<string>(
                name: "ApplicationName",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocalAddresses",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocalPorts",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Ordinal",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PFRuleActionType",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PFRuleAddingType",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PFRuleDirectionType",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PFRuleProtocolType",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "RemoteAddresses",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RemotePorts",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TypesAndCodes",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Arguments",
                table: "ScheduledTaskProperties",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReportTypes",
                table: "ScheduledTaskProperties",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsActive",
                table: "ScheduledTasks",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "ErrorMessage",
                table: "ServerTasks",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsSentToSysLog",
                table: "UrlScanLogEntries",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AlterColumn<long>(
                name: "LastLoginHostAddress",
                table: "Users",
                type: "bigint",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ExportLogsToSyslog",
                table: "ValvarelServers",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "LogsFormatType",
                table: "ValvarelServers",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SeverityType",
                table: "ValvarelServers",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "SyslogAuthenticationToken",
                table: "ValvarelServers",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "SyslogFormatType",
                table: "ValvarelServers",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SyslogTransportType",
                table: "ValvarelServers",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.CreateTable(
                name: "ApiAccessTokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExpirationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Token = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiAccessTokens", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Certificates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Host = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Subject = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ValidFrom = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ValidTo = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Certificates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Certificates_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_Certificates_CreatedByUserId",
                table: "Certificates",
                column: "CreatedByUserId");

            migrationBuilder.CreateTable(
                name: "GroupingAttributes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DisplayType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Ordinal = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupingAttributes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "GroupToThreats",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ThreatId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupToThreats", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "InternetActivityLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AppName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DeviceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Download = table.Column<double>(type: "float", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Upload = table.Column<double>(type: "float", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InternetActivityLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MediaActivityLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DeviceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SceneId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SerialNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MediaActivityLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MobileRegisterLinks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AssignedGroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ExpirationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Link = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MobileRegisterLinks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MobileRegisterLinks_Groups_AssignedGroupId",
                        column: x => x.AssignedGroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MobileRegisterLinks_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_MobileRegisterLinks_AssignedGroupId",
                table: "MobileRegisterLinks",
                column: "AssignedGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_MobileRegisterLinks_CreatedByUserId",
                table: "MobileRegisterLinks",
                column: "CreatedByUserId");

            migrationBuilder.CreateTable(
                name: "PermittedGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    GroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ModifedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModificationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PermittedGroups", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PermittedGroups_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PermittedGroups_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_PermittedGroups_GroupId",
                table: "PermittedGroups",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_PermittedGroups_UserId",
                table: "PermittedGroups",
                column: "UserId");

            migrationBuilder.CreateTable(
                name: "ReportCriterias",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DeliveryType_Email = table.Column<bool>(type: "bit", nullable: true),
                    DeliveryType_SaveToFile = table.Column<bool>(type: "bit", nullable: true),
                    EndDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FileFormat = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsForExecutiveSummary = table.Column<bool>(type: "bit", nullable: false),
                    IsMultipleGroupFilter = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ReportType = table.Column<long>(type: "bigint", nullable: false),
                    SelectedGroupID = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    StartDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Status = table.Column<bool>(type: "bit", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportCriterias", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ScheduledTaskReports",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    MainReportCriteriasId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ScheduledTaskId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduledTaskReports", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ScheduledTaskReports_ReportCriterias_MainReportCriteriasId",
                        column: x => x.MainReportCriteriasId,
                        principalTable: "ReportCriterias",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_ScheduledTaskReports_MainReportCriteriasId",
                table: "ScheduledTaskReports",
                column: "MainReportCriteriasId");

            migrationBuilder.CreateTable(
                name: "UserSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    HostAddress = table.Column<long>(type: "bigint", nullable: true),
                    SessionResult = table.Column<int>(type: "int", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSessions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WhiteListData",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AgentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClientId = table.Column<int>(type: "int", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    WayOfAdding = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WhiteListData", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WhiteListData_Agents_AgentId",
                        column: x => x.AgentId,
                        principalTable: "Agents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_WhiteListData_AgentId",
                table: "WhiteListData",
                column: "AgentId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "WhiteListData");

            migrationBuilder.DropTable(
                name: "UserSessions");

            migrationBuilder.DropTable(
                name: "ScheduledTaskReports");

            migrationBuilder.DropTable(
                name: "ReportCriterias");

            migrationBuilder.DropTable(
                name: "PermittedGroups");

            migrationBuilder.DropTable(
                name: "MobileRegisterLinks");

            migrationBuilder.DropTable(
                name: "MediaActivityLogs");

            migrationBuilder.DropTable(
                name: "InternetActivityLogs");

            migrationBuilder.DropTable(
                name: "GroupToThreats");

            migrationBuilder.DropTable(
                name: "GroupingAttributes");

            migrationBuilder.DropTable(
                name: "Certificates");

            migrationBuilder.DropTable(
                name: "ApiAccessTokens");

            migrationBuilder.DropColumn(
                name: "SyslogTransportType",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "SyslogFormatType",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "SyslogAuthenticationToken",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "SeverityType",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "LogsFormatType",
                table: "ValvarelServers");

            migrationBuilder.DropColumn(
                name: "ExportLogsToSyslog",
                table: "ValvarelServers");

            migrationBuilder.AlterColumn<string>(
                name: "LastLoginHostAddress",
                table: "Users",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(long),
                oldType: "bigint",
                oldNullable: true);

            migrationBuilder.DropColumn(
                name: "IsSentToSysLog",
                table: "UrlScanLogEntries");

            migrationBuilder.DropColumn(
                name: "ErrorMessage",
                table: "ServerTasks");

            migrationBuilder.DropColumn(
                name: "IsActive",
                table: "ScheduledTasks");

            migrationBuilder.DropColumn(
                name: "ReportTypes",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "Arguments",
                table: "ScheduledTaskProperties");

            migrationBuilder.DropColumn(
                name: "TypesAndCodes",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "RemotePorts",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "RemoteAddresses",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "PFRuleProtocolType",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "PFRuleDirectionType",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "PFRuleAddingType",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "PFRuleActionType",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "Ordinal",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "LocalPorts",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "LocalAddresses",
                table: "PFRules");

            migrationBuilder.DropColumn(
                name: "ApplicationName",
                table: "PFRules");

            migrationBuilder.AddColumn<int>(
                name: "Priority",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "ClientSourceAddress",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceAddress",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetClientAddress",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ClientAdapter",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TargetAddress",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ServerAdapter",
                table: "PFRules",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TargetPort",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SourcePort",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "Protocol",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "PFRules",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "PFRules",
                newName: "ModifierId");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "PFRules",
                newName: "DateModified");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "PFRules",
                newName: "CreatorId");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "PFRules",
                newName: "DateCreated");

            migrationBuilder.AddColumn<string>(
                name: "Level",
                table: "IoCList",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "Subnet",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "DistinguishedName",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.AlterColumn<string>(
                name: "Description",
                table: "Groups",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)");

            migrationBuilder.DropColumn(
                name: "Parameters",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "IpTo",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "IpFrom",
                table: "Groups");

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "GroupExcludedItemList",
                newName: "LastModifierUserId");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "GroupExcludedItemList",
                newName: "LastModifiedDateTime");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "GroupExcludedItemList",
                newName: "CreatedUserId");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "GroupExcludedItemList",
                newName: "CreatedDateTime");

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "GroupBlackAndWhitelist",
                newName: "ModifiedById");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "GroupBlackAndWhitelist",
                newName: "ModifiedAt");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "GroupBlackAndWhitelist",
                newName: "CreatedById");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "GroupBlackAndWhitelist",
                newName: "CreatedAt");

            migrationBuilder.DropColumn(
                name: "IsSentToSysLog",
                table: "FileScanLogEntries");

            migrationBuilder.DropColumn(
                name: "SerialNumber",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "ModificationTime",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "ModifedByUserId",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "FilePath",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "FileHash",
                table: "FileIntegrities");

            migrationBuilder.DropColumn(
                name: "CreatedByUserId",
                table: "FileIntegrities");

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedKind",
                table: "FileIntegrities",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ChangedKind",
                table: "FileIntegrities",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ChangedDateTime",
                table: "FileIntegrities",
                type: "datetime2",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            migrationBuilder.AddColumn<Guid>(
                name: "StatusId",
                table: "FileIntegrities",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<string>(
                name: "BaseLine",
                table: "FileIntegrities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExeDotNet",
                table: "FileIntegrities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FileName",
                table: "FileIntegrities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "FileIntegrities",
                newName: "CreatedDateTime");

            migrationBuilder.DropColumn(
                name: "ExcludeType",
                table: "ExcludePathAndExtensions");

            migrationBuilder.DropColumn(
                name: "ExcludeName",
                table: "ExcludePathAndExtensions");

            migrationBuilder.AddColumn<string>(
                name: "Extentions",
                table: "ExcludePathAndExtensions",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Path",
                table: "ExcludePathAndExtensions",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "ExcludePathAndExtensions",
                newName: "LastModifierUserId");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "ExcludePathAndExtensions",
                newName: "LastModifiedDateTime");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "ExcludePathAndExtensions",
                newName: "CreatedUserId");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "ExcludePathAndExtensions",
                newName: "CreatedDateTime");

            migrationBuilder.AlterColumn<string>(
                name: "HostAddress",
                table: "Devices",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(long),
                oldType: "bigint",
                oldNullable: true);

            migrationBuilder.DropColumn(
                name: "ProcessorCount",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "OldHostAddress",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "Nickname",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "CpuVendor",
                table: "Devices");

            migrationBuilder.DropColumn(
                name: "CpuBrand",
                table: "Devices");

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "DeviceExcludedItemList",
                newName: "LastModifierUserId");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "DeviceExcludedItemList",
                newName: "LastModifiedDateTime");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "DeviceExcludedItemList",
                newName: "CreatedUserId");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "DeviceExcludedItemList",
                newName: "CreatedDateTime");

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "DeviceBlackAndWhitelist",
                newName: "ModifiedById");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "DeviceBlackAndWhitelist",
                newName: "ModifiedAt");

            migrationBuilder.RenameColumn(
                name: "CreatedByUserId",
                table: "DeviceBlackAndWhitelist",
                newName: "CreatedById");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "DeviceBlackAndWhitelist",
                newName: "CreatedAt");

            migrationBuilder.DropColumn(
                name: "ModificationTime",
                table: "CsnProperties");

            migrationBuilder.DropColumn(
                name: "ModifedByUserId",
                table: "CsnProperties");

            migrationBuilder.DropColumn(
                name: "CreatedByUserId",
                table: "CsnProperties");

            migrationBuilder.DropColumn(
                name: "CreatedByUserId",
                table: "CLLogs");

            migrationBuilder.DropColumn(
                name: "Command",
                table: "CLLogs");

            migrationBuilder.DropColumn(
                name: "Application",
                table: "CLLogs");

            migrationBuilder.AddColumn<Guid>(
                name: "LineType",
                table: "CLLogs",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LogType",
                table: "CLLogs",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Status",
                table: "CLLogs",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.RenameColumn(
                name: "ModifedByUserId",
                table: "CLLogs",
                newName: "UpdateUserId");

            migrationBuilder.RenameColumn(
                name: "ModificationTime",
                table: "CLLogs",
                newName: "UpdateDate");

            migrationBuilder.RenameColumn(
                name: "CreationTime",
                table: "CLLogs",
                newName: "CreateDate");

            migrationBuilder.AlterColumn<Guid>(
                name: "AgentId",
                table: "AgentSubtasks",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            migrationBuilder.DropColumn(
                name: "DeviceName",
                table: "AgentSubtasks");

            migrationBuilder.AlterColumn<string>(
                name: "HostAddress",
                table: "Agents",
                type: "nvarchar(max)",
                nullable: true,
                oldClrType: typeof(long),
                oldType: "bigint",
                oldNullable: true);

            migrationBuilder.DropColumn(
                name: "RiskLevel",
                table: "Agents");

            migrationBuilder.DropColumn(
                name: "IsRealtimeProtectionEnabled",
                table: "Agents");

            migrationBuilder.DropColumn(
                name: "IsPersonalFirewallActive",
                table: "Agents");
        }
    }
}
