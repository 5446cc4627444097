/*
 * Describes one report to produce for a server task: its kind, devices, groups, threats, columns,
 * export format, receiver and language. The full constructor copies the task's id and name and
 * takes the rest from an optional CustomReportDto. The parameterless constructor leaves everything
 * to setters or deserializers, and Culture stays Turkish unless it is set. ReportByFilter carries
 * optional filter criteria on audit-log, threat and role fields.
 */
using System;
using System.Collections.Generic;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models
{
    public class ReportCreation
    {
        public ReportCreation()
        {

        }
        /// <summary>
        /// serverTask must be non-null because its Id and Name are read directly. A null
        /// customReportDto leaves the lists, application name, receiver and columns null and
        /// ReportExportType at its enum default.
        /// </summary>
        public ReportCreation(ServerTask serverTask, ReportType reportType, CustomReportDto customReportDto, GraphicalReportType graphicalReportType = GraphicalReportType.Undefined, List<CustomReport> customReports = null)
        {
            this.ServerTaskId = serverTask.Id;
            this.ReportType = reportType;
            this.ServerTaskName = serverTask.Name;
            this.InstalledApplicationName = customReportDto?.InstalledApplication;
            this.GraphicalReportType = graphicalReportType;
            this.DeviceIds = customReportDto?.DeviceIds;
            this.GroupIds = customReportDto?.SelectedGroups;
            this.SelectedThreats = customReportDto?.SelectedThreats;
            this.ReceiverInformation = customReportDto?.ReceiverInformation;
            this.CustomReports = customReports;
            this.ReportExportType = customReportDto != null ? customReportDto.ReportExportType : default;
            // ReportColumnsInfo arrives as a JSON string and is parsed here, so malformed JSON
            // throws from the constructor, while a null string yields a null list.
            this.ReportColumnsInfo = customReportDto?.ReportColumnsInfo != null ? JsonConvert.DeserializeObject<List<ReportColumnsInfo>>(customReportDto.ReportColumnsInfo) : null;
        }

        public Language Culture { get; set; } = Language.Turkish;
        public Guid ServerTaskId { get; set; }
        public ReportType ReportType { get; set; }
        public string ServerTaskName { get; set; }
        public string InstalledApplicationName { get; set; }
        public ReceiverInformation ReceiverInformation { get; set; }
        public List<CustomReport> CustomReports { get; set; }
        public ReportExportType ReportExportType { get; set; }
        public GraphicalReportType GraphicalReportType { get; set; }
        public List<Guid> DeviceIds { get; set; }
        public List<Guid> GroupIds { get; set; }
        public List<Guid> SelectedThreats { get; set; }
        public ReportByFilter ReportByFilter { get; set; }
        public List<ReportColumnsInfo> ReportColumnsInfo { get; set; }
    }

    public class ReportByFilter
    {
        public string FilterValue { get; set; }
        public AuditLogSeverity SeverityType { get; set; }
        public AuditLogActionType ActionType { get; set; }
        public AuditLogDomain DomainType { get; set; }
        public ThreatType ThreatType { get; set; }
        public UserRole RoleType { get; set; }
    }
}
