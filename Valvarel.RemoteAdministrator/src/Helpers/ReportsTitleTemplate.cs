/*
 * Turns a report type, an optional set of column ids and a language into the localized text that
 * report exports need: a list of column headings for Excel and JSON, a run of <th> cells for HTML
 * and PDF, and the report title and creation stamp for template placeholders. Headings come from
 * two parallel tables, one per language, each an ordered list of (report type, column id, text)
 * rows. Titles come from two string lists indexed by the report type's integer value.
 * GetOnlyHeaders filters a heading table and shapes the result by the requested generic type and
 * export format. SetTitleByCulture builds on it, mapping a placeholder name to title, headings or
 * timestamp, and each call filters the tables anew.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// The class has to stay static, non-generic and top-level because SetTitleByCulture is an
    /// extension method on string. Making it non-static or nesting it would stop every
    /// htmlText.SetTitleByCulture(...) call from compiling.
    /// </summary>
    public static class ReportsTitleTemplate
    {
        /// <summary>
        /// These are the Turkish column headings, keyed by report type and column id. Within one
        /// report, the order of entries is the order of columns in the exported file. The same
        /// column id can carry different text in different reports; for example, Name is a
        /// threat name in one report and a device name in another. This list is public, static and
        /// mutable, and it is shared by every caller in the process.
        /// </summary>
        public static List<HeaderTranslateDto> ColumnNamesTr = new List<HeaderTranslateDto>()
        {
            new(ReportType.Threats, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.Threats, ReportColumnName.FirstSeenTime, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.Threats, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.Threats, ReportColumnName.AffectedDeviceCount, "Etkilenen Cihaz Sayısı"),
            new(ReportType.Threats, ReportColumnName.ReportCount, "Raporlanma Sayısı"),

            new(ReportType.TopThreats, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.TopThreats, ReportColumnName.ReportCount, "Toplam"),


            new(ReportType.ThreatsLast30Days, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.FirstSeenTime, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.AffectedDeviceCount, "Etkilenen Cihaz Sayısı"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.ReportCount, "Raporlanma Sayısı"),

            new(ReportType.FileThreats, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.FileThreats, ReportColumnName.FirstSeenTime, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FileThreats, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FileThreats, ReportColumnName.AffectedDeviceCount, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FileThreats, ReportColumnName.ReportCount, "Raporlanma Sayısı"),

            new(ReportType.TopFileThreats, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.TopFileThreats, ReportColumnName.ReportCount, "Toplam"),

            new(ReportType.Quarantine, ReportColumnName.DetectedAt, "Tarih (UTC)"),
            new(ReportType.Quarantine, ReportColumnName.ThreatName, "Tehdit"),
            new(ReportType.Quarantine, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.Quarantine, ReportColumnName.Location, "Konum"),
            new(ReportType.Quarantine, ReportColumnName.AgentType, "Uygulama"),

            new(ReportType.QuarantineLast30Days, ReportColumnName.DetectedAt, "Tarih (UTC)"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.ThreatName, "Tehdit"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.Location, "Konum"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.AgentType, "Uygulama"),

            new(ReportType.FileThreatsLast30Days, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.FirstSeenTime, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.AffectedDeviceCount, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.ReportCount, "Raporlanma Sayısı"),

            new(ReportType.Devices, ReportColumnName.Name, "Cihaz Adı"),
            new(ReportType.Devices, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.Devices, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.Devices, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.Devices, ReportColumnName.DatabaseVersion, "Veritabanı Versiyonu"),

            new(ReportType.Agents, ReportColumnName.Type, "Uygulama"),
            new(ReportType.Agents, ReportColumnName.AntivirusEngineVersion, "Sürüm"),
            new(ReportType.Agents, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.Agents, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.Agents, ReportColumnName.State, "Durum"),

            new(ReportType.ServerTasks, ReportColumnName.CreationTime, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.ServerTasks, ReportColumnName.Name, "Rapor Adı"),
            new(ReportType.ServerTasks, ReportColumnName.Status, "Durum"),
            new(ReportType.ServerTasks, ReportColumnName.Type, "Tip"),

            new(ReportType.ServerTasksLast30Days, ReportColumnName.CreationTime, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.ServerTasksLast30Days, ReportColumnName.Name, "Rapor Adı"),
            new(ReportType.ServerTasksLast30Days, ReportColumnName.Status, "Durum"),
            new(ReportType.ServerTasksLast30Days, ReportColumnName.Type, "Tip"),

            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.Name, "Cihaz Adı"),
            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),

            new(ReportType.LastConnection, ReportColumnName.Type, "Tip"),
            new(ReportType.LastConnection, ReportColumnName.Count, "Toplam"),

            new(ReportType.OperatingSystems, ReportColumnName.Name, "İşletim Sistemi"),
            new(ReportType.OperatingSystems, ReportColumnName.Count, "Toplam"),

            new(ReportType.FirewallThreats, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.FirewallThreats, ReportColumnName.FirstSeenTime, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.AffectedDeviceCount, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FirewallThreats, ReportColumnName.ReportCount, "Raporlanma Sayısı"),

            new(ReportType.FirewallTopThreats, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.FirewallTopThreats, ReportColumnName.FirstSeenTime, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.AffectedDeviceCount, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ReportCount, "Raporlanma Sayısı"),

            new(ReportType.FirewallThreatsLast30Days, ReportColumnName.Name, "Tehdit Adı"),
            new(ReportType.FirewallThreatsLast30Days, ReportColumnName.ReportCount, "Toplam"),

            new(ReportType.ApplicationsOnDevices, ReportColumnName.Name, "Uygulama Adı"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.Version, "Sürüm"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.Publisher, "Yayımcı"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),

            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.Name, "Uygulama Adı"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.Version, "Sürüm"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.Publisher, "Yayımcı"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),

            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.Name, "Uygulama Adı"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.Version, "Sürüm"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.Publisher, "Yayımcı"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),

            new(ReportType.ThreatLogs, ReportColumnName.DetectedAt, "Tarih (UTC)"),
            new(ReportType.ThreatLogs, ReportColumnName.ThreatName, "Tehdit "),
            new(ReportType.ThreatLogs, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.ThreatLogs, ReportColumnName.Location, "Konum"),
            new(ReportType.ThreatLogs, ReportColumnName.AgentType, "Uygulama"),
            new(ReportType.ThreatLogs, ReportColumnName.Action, "Uygulanan Eylem"),

            new(ReportType.AgentNotInstalled, ReportColumnName.Name, "Cihaz Adı"),
            new(ReportType.AgentNotInstalled, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.AgentNotInstalled, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.AgentNotInstalled, ReportColumnName.DeviceGroup, "Grup Adı"),

            new(ReportType.NeedUpdate, ReportColumnName.Name, "Cihaz Adı"),
            new(ReportType.NeedUpdate, ReportColumnName.HostAddress, "IP Adresi"),
            new(ReportType.NeedUpdate, ReportColumnName.PlatformName, "İşletim Sistemi"),
            new(ReportType.NeedUpdate, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.NeedUpdate, ReportColumnName.DatabaseVersion, "Veritabanı Versiyonu"),

            new(ReportType.InfectedDevices, ReportColumnName.Name, "Cihaz Adı"),
            new(ReportType.InfectedDevices, ReportColumnName.DeviceGroup, "Grup Adı"),
            new(ReportType.InfectedDevices, ReportColumnName.HostAddress, "IP Adresi"),
            new(ReportType.InfectedDevices, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),
            new(ReportType.InfectedDevices, ReportColumnName.ThreatCount, "Toplam Tehdit"),
            new(ReportType.InfectedDevices, ReportColumnName.PlatformName, "Platform"),

            new(ReportType.AuditLogs, ReportColumnName.CreationTime, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.AuditLogs, ReportColumnName.AuditLogDomain, "Etki Alanları"),
            new(ReportType.AuditLogs, ReportColumnName.AuditLogSeverity, "Önem Dereceleri"),
            new(ReportType.AuditLogs, ReportColumnName.AuditLogActionType, "Eylemler"),
            new(ReportType.AuditLogs, ReportColumnName.Details, "Detaylar"),
            new(ReportType.AuditLogs, ReportColumnName.Username, "Kullanıcı Adı"),
            new(ReportType.AuditLogs, ReportColumnName.RoleName, "Kullanıcı Rolü"),
            new(ReportType.AuditLogs, ReportColumnName.HostAddressIpAddress, "IP Adresi"),

            new(ReportType.PatchNeededApplications, ReportColumnName.Name, "Uygulama Adı"),
            new(ReportType.PatchNeededApplications, ReportColumnName.Version, "Sürüm"),
            new(ReportType.PatchNeededApplications, ReportColumnName.Publisher, "Yayımcı"),
            new(ReportType.PatchNeededApplications, ReportColumnName.DeviceName, "Cihaz"),
            new(ReportType.PatchNeededApplications, ReportColumnName.HostAddressIpAddress, "IP Adresi"),
            new(ReportType.PatchNeededApplications, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.PatchNeededApplications, ReportColumnName.LastSeenTime, "Son Görülme Zamanı (UTC)"),

            new(ReportType.InternetActivities, ReportColumnName.CreationTime, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.InternetActivities, ReportColumnName.AppName, "Uygulama Adı"),
            new(ReportType.InternetActivities, ReportColumnName.Upload, "Yükleme (MB)"),
            new(ReportType.InternetActivities, ReportColumnName.Download, "İndirme (MB)"),

            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.CreationTime, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.AppName, "Uygulama Adı"),
            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.Upload, "Yükleme (MB)"),
            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.Download, "İndirme (MB)"),

            new(ReportType.TopInternetActivities, ReportColumnName.CreationTime, "Oluşturulma Zamanı"),
            new(ReportType.TopInternetActivities, ReportColumnName.AppName, "Uygulama Adı"),
            new(ReportType.TopInternetActivities, ReportColumnName.Upload, "Yükleme (MB)"),
            new(ReportType.TopInternetActivities, ReportColumnName.Download, "İndirme (MB)")
        };

        /// <summary>
        /// English counterpart of ColumnNamesTr, used only when the language is Language.English.
        /// It lists the same report types in the same order, with the same column ids per report,
        /// so a column filter yields the same number of headings in either language. A new report
        /// or column has to be added to both lists, or it will appear in one language only.
        /// </summary>
        public static List<HeaderTranslateDto> ColumnNamesEn = new List<HeaderTranslateDto>()
        {
            new(ReportType.Threats, ReportColumnName.Name, "Threat Name"),
            new(ReportType.Threats, ReportColumnName.FirstSeenTime, "First Seen Time (UTC)"),
            new(ReportType.Threats, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.Threats, ReportColumnName.AffectedDeviceCount, "Affected Device Count"),
            new(ReportType.Threats, ReportColumnName.ReportCount, "Report Count"),

            new(ReportType.TopThreats, ReportColumnName.Name, "Threat Name"),
            new(ReportType.TopThreats, ReportColumnName.ReportCount, "Total"),


            new(ReportType.ThreatsLast30Days, ReportColumnName.Name, "Threat Name"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.FirstSeenTime, "First Seen Time (UTC)"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.AffectedDeviceCount, "Affected Device Count"),
            new(ReportType.ThreatsLast30Days, ReportColumnName.ReportCount, "Report Count"),

            new(ReportType.FileThreats, ReportColumnName.Name, "Threat Name"),
            new(ReportType.FileThreats, ReportColumnName.FirstSeenTime, "First Seen Time (UTC)"),
            new(ReportType.FileThreats, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.FileThreats, ReportColumnName.AffectedDeviceCount, "Affected Device Count"),
            new(ReportType.FileThreats, ReportColumnName.ReportCount, "Report Count"),

            new(ReportType.TopFileThreats, ReportColumnName.Name, "Threat Name"),
            new(ReportType.TopFileThreats, ReportColumnName.ReportCount, "Total"),

            new(ReportType.Quarantine, ReportColumnName.DetectedAt, "Date (UTC)"),
            new(ReportType.Quarantine, ReportColumnName.ThreatName, "Threat"),
            new(ReportType.Quarantine, ReportColumnName.DeviceName, "Device"),
            new(ReportType.Quarantine, ReportColumnName.Location, "Location"),
            new(ReportType.Quarantine, ReportColumnName.AgentType, "Application"),

            new(ReportType.QuarantineLast30Days, ReportColumnName.DetectedAt, "Date (UTC)"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.ThreatName, "Threat"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.DeviceName, "Device"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.Location, "Location"),
            new(ReportType.QuarantineLast30Days, ReportColumnName.AgentType, "Application"),

            new(ReportType.FileThreatsLast30Days, ReportColumnName.Name, "Threat Name"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.FirstSeenTime, "First Seen Time (UTC)"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.AffectedDeviceCount, "Affected Device Count"),
            new(ReportType.FileThreatsLast30Days, ReportColumnName.ReportCount, "Report Count"),

            new(ReportType.Devices, ReportColumnName.Name, "Device Name"),
            new(ReportType.Devices, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.Devices, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.Devices, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.Devices, ReportColumnName.DatabaseVersion, "Database Version"),

            new(ReportType.Agents, ReportColumnName.Type, "Application"),
            new(ReportType.Agents, ReportColumnName.AntivirusEngineVersion, "Version"),
            new(ReportType.Agents, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.Agents, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.Agents, ReportColumnName.State, "State"),

            new(ReportType.ServerTasks, ReportColumnName.CreationTime, "Creation Time (UTC)"),
            new(ReportType.ServerTasks, ReportColumnName.Name, "Report Name"),
            new(ReportType.ServerTasks, ReportColumnName.Status, "Status"),
            new(ReportType.ServerTasks, ReportColumnName.Type, "Type"),

            new(ReportType.ServerTasksLast30Days, ReportColumnName.CreationTime, "Creation Time (UTC)"),
            new(ReportType.ServerTasksLast30Days, ReportColumnName.Name, "Report Name"),
            new(ReportType.ServerTasksLast30Days, ReportColumnName.Status, "Status"),
            new(ReportType.ServerTasksLast30Days, ReportColumnName.Type, "Type"),

            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.Name, "Device Name"),
            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.ComputersNotConnectedMoreThan10Days, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),

            new(ReportType.LastConnection, ReportColumnName.Type, "Type"),
            new(ReportType.LastConnection, ReportColumnName.Count, "Total"),

            new(ReportType.OperatingSystems, ReportColumnName.Name, "Operating System"),
            new(ReportType.OperatingSystems, ReportColumnName.Count, "Total"),

            new(ReportType.FirewallThreats, ReportColumnName.Name, "Threat Name"),
            new(ReportType.FirewallThreats, ReportColumnName.FirstSeenTime, "First Seen Time (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.AffectedDeviceCount, "Affected Device Count"),
            new(ReportType.FirewallThreats, ReportColumnName.ReportCount, "Report Count"),

            new(ReportType.FirewallTopThreats, ReportColumnName.Name, "Threat Name"),
            new(ReportType.FirewallTopThreats, ReportColumnName.FirstSeenTime, "First Seen Time (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.AffectedDeviceCount, "Affected Device Count"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ReportCount, "Report Count"),

            new(ReportType.FirewallThreatsLast30Days, ReportColumnName.Name, "Threat Name"),
            new(ReportType.FirewallThreatsLast30Days, ReportColumnName.ReportCount, "Total"),

            new(ReportType.ApplicationsOnDevices, ReportColumnName.Name, "Application Name"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.Version, "Version"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.Publisher, "Publisher"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.DeviceName, "Device"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.ApplicationsOnDevices, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),

            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.Name, "Application Name"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.Version, "Version"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.Publisher, "Publisher"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.DeviceName, "Device"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.DevicesThatInstalledSpecificApp, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),

            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.Name, "Application Name"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.Version, "Version"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.Publisher, "Publisher"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.DeviceName, "Device"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.ApplicationsOnSelectedDevicesAndOrGroups, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),

            new(ReportType.ThreatLogs, ReportColumnName.DetectedAt, "Date (UTC)"),
            new(ReportType.ThreatLogs, ReportColumnName.ThreatName, "Threat "),
            new(ReportType.ThreatLogs, ReportColumnName.DeviceName, "Device"),
            new(ReportType.ThreatLogs, ReportColumnName.Location, "Location"),
            new(ReportType.ThreatLogs, ReportColumnName.AgentType, "Application"),
            new(ReportType.ThreatLogs, ReportColumnName.Action, "Status"),

            new(ReportType.AgentNotInstalled, ReportColumnName.Name, "Device Name"),
            new(ReportType.AgentNotInstalled, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.AgentNotInstalled, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.AgentNotInstalled, ReportColumnName.DeviceGroup, "Group Name"),

            new(ReportType.NeedUpdate, ReportColumnName.Name, "Device Name"),
            new(ReportType.NeedUpdate, ReportColumnName.HostAddress, "IP Address"),
            new(ReportType.NeedUpdate, ReportColumnName.PlatformName, "Operating System"),
            new(ReportType.NeedUpdate, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.NeedUpdate, ReportColumnName.DatabaseVersion, "Database Version"),

            new(ReportType.InfectedDevices, ReportColumnName.Name, "Device Name"),
            new(ReportType.InfectedDevices, ReportColumnName.DeviceGroup, "Group Name"),
            new(ReportType.InfectedDevices, ReportColumnName.HostAddress, "IP Address"),
            new(ReportType.InfectedDevices, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),
            new(ReportType.InfectedDevices, ReportColumnName.ThreatCount, "Total Threat"),
            new(ReportType.InfectedDevices, ReportColumnName.PlatformName, "Platform"),

            new(ReportType.AuditLogs, ReportColumnName.CreationTime, "Creation Time (UTC)"),
            new(ReportType.AuditLogs, ReportColumnName.AuditLogDomain, "Domains"),
            new(ReportType.AuditLogs, ReportColumnName.AuditLogSeverity, "Severities"),
            new(ReportType.AuditLogs, ReportColumnName.AuditLogActionType, "Action"),
            new(ReportType.AuditLogs, ReportColumnName.Details, "Details"),
            new(ReportType.AuditLogs, ReportColumnName.Username, "User Name"),
            new(ReportType.AuditLogs, ReportColumnName.RoleName, "User Role"),
            new(ReportType.AuditLogs, ReportColumnName.HostAddressIpAddress, "IP Address"),

            new(ReportType.PatchNeededApplications, ReportColumnName.Name, "Application Name"),
            new(ReportType.PatchNeededApplications, ReportColumnName.Version, "Version"),
            new(ReportType.PatchNeededApplications, ReportColumnName.Publisher, "Publisher"),
            new(ReportType.PatchNeededApplications, ReportColumnName.DeviceName, "Device"),
            new(ReportType.PatchNeededApplications, ReportColumnName.HostAddressIpAddress, "IP Address"),
            new(ReportType.PatchNeededApplications, ReportColumnName.PlatformName, "Platform"),
            new(ReportType.PatchNeededApplications, ReportColumnName.LastSeenTime, "Last Seen Time (UTC)"),

            new(ReportType.InternetActivities, ReportColumnName.CreationTime, "Creation Time (UTC)"),
            new(ReportType.InternetActivities, ReportColumnName.AppName, "Application Name"),
            new(ReportType.InternetActivities, ReportColumnName.Upload, "Upload (MB)"),
            new(ReportType.InternetActivities, ReportColumnName.Download, "Download (MB)"),

            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.CreationTime, "Creation Time (UTC)"),
            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.AppName, "Application Name"),
            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.Upload, "Upload (MB)"),
            new(ReportType.InternetActivitiesLast30Days, ReportColumnName.Download, "Download (MB)"),

            new(ReportType.TopInternetActivities, ReportColumnName.CreationTime, "Creation Time (UTC)"),
            new(ReportType.TopInternetActivities, ReportColumnName.AppName, "Application Name"),
            new(ReportType.TopInternetActivities, ReportColumnName.Upload, "Upload (MB)"),
            new(ReportType.TopInternetActivities, ReportColumnName.Download, "Download (MB)")

        };

        /// <summary>
        /// Report titles in English, looked up by position with (int)reportType, so each entry's
        /// index must equal the integer value of its ReportType member; the trailing index comments
        /// record that mapping. Inserting or removing an entry shifts every later title onto the
        /// wrong report, and a new report type needs an entry at its own index. There are 35
        /// entries, indices 0 to 34, and a report type whose integer value lies outside that range
        /// makes the indexer throw ArgumentOutOfRangeException.
        /// </summary>
        private static readonly List<string> TitleListEn = new()
        {
            "Undefined", // 0
            "Threats", // 1
            "Top Threats", // 2
            "Quarantine", // 3
            "Threats Last 30 Days", // 4
            "Quarantine Last 30 Days", // 5
            "Devices", // 6
            "Agents", // 7
            "Server Tasks", // 8
            "Server Tasks Last 30 Days", // 9
            "Devices Not Connected More Than 10 Days", // 10
            "Last Connections", // 11
            "Operating Systems", // 12
            "Firewall Threats", // 13
            "Firewall Threats Last 30 Days", // 14
            "Firewall Top Threats", // 15
            "Devices That Installed Specific App", // 16
            "Threat Logs", // 17
            "Device without Client Installed", // 18
            "Devices with an Outdated Database", // 19
            "Custom Reports", // 20
            "Infected Devices", // 21
            "Applications on Devices", // 22
            "File Threats", // 23
            "Top File Threats", // 24
            "File Threats Last 30 Days", // 25
            "Hardwares on Devices", // 26
            "Applications on selected devices and/or groups", // 27
            "Audit Logs", // 28
            "Patch Needed Applications", // 29
            "Internet Activities", // 30
            "Internet Activities Last 30 Days", // 31
            "Top Internet Activities ", // 32
            "Threat Details", // 33
            "Deactivated Users By System" // 34


        };

        /// <summary>
        /// Turkish titles under the same index rule as TitleListEn, used for every language other
        /// than Language.English. Both lists must keep the same length and order so that one report
        /// type picks matching titles in either language, and a new report type must be added to
        /// both at the same index.
        /// </summary>
        private static readonly List<string> TitleListTr = new()
        {
            "Belirlenmedi", // 0
            "Tehditler", // 1
            "Son Tehditler", // 2
            "Karantina", // 3
            "Son 30 gün içerisindeki tehditler", // 4
            "Son 30 gün içerisindeki karantina", // 5
            "Cihazlar", // 6
            "LansaRa Uygulamaları", // 7
            "Sunucu Görevleri", // 8
            "Son 30 gün içerisindeki sunucu görevleri", // 9
            "10 günden fazla bağlantı kurmayan cihazlar", // 10
            "Son bağlantılar", // 11
            "İşletim sistemleri", // 12
            "Güvenlik duvarı tehditleri", // 13
            "Son 30 gün içerisindeki güvenlik duvarı tehditleri", // 14
            "Sistemde görülen son güvenlik duvarı tehditleri", // 15
            "Belli bir uygulama yüklü olan cihazlar", // 16
            "Tehdit günlükleri", // 17
            "İstemci Yüklü Olmayan Cihazlar", // 18
            "Veritabanı Güncel Olmayan Cihazlar", // 19
            "Özel Raporlar", // 20
            "Tehdit Tespit Edilen Cihazlar", // 21
            "Cihazlardaki Uygulamalar", // 22
            "Dosya Tehditleri", // 23
            "Son Dosya Tehditleri", // 24
            "Son 30 gün içerisindeki dosya tehditleri", // 25
            "Cihazlardaki Donanımlar", // 26
            "Seçilen cihaz ve/veya gruplardaki uygulamalar", // 27
            "Denetim Günlükleri", // 28
            "Yama Gereken Uygulamalar", // 29
            "İnternet Aktiviteleri", // 30
            "Son 30 gün içerisindeki internet aktiviteleri", // 31
            "Son internet aktiviteleri", // 32
            "Tehdit Detayları",  // 33 
            "Sistem Tarafından Pasif Edilen Kullanıcılar"  // 34 
        };

        /// <summary>
        /// One row of the heading tables: the report it belongs to, the column id within that
        /// report, and the display text. All three properties have public setters, so a row read
        /// from the shared lists can be changed in place, and every later caller will see the
        /// change.
        /// </summary>
        public class HeaderTranslateDto
        {
            /// <summary>
            /// The parameters map one-to-one onto the properties, and the tables depend on this
            /// positional order (report type, column id, text) in their target-typed new(...)
            /// calls; reordering the parameters would silently swap values wherever the types allow
            /// it.
            /// </summary>
            public HeaderTranslateDto(ReportType reportType, ReportColumnName reportColumnName, string text)
            {
                ReportType = reportType;
                ReportColumnName = reportColumnName;
                Text = text;
            }

            /// <summary>
            /// The key GetOnlyHeaders filters on to pick out the rows of one report; a report with
            /// no rows gets no headings at all.
            /// </summary>
            public ReportType ReportType { get; set; }

            /// <summary>
            /// Matched against ReportColumnsInfo.Columns when a caller limits the columns. Each
            /// report lists a given column id once, but the same id recurs across reports with
            /// different text.
            /// </summary>
            public ReportColumnName ReportColumnName { get; set; }
            /// <summary>
            /// Inserted verbatim into both the list result and the &lt;th&gt; cells, with no
            /// trimming or other change.
            /// </summary>
            public string Text { get; set; }
        }

        /// <summary>
        /// Builds the column headings of one report in the chosen language and returns them in the
        /// shape the export format needs. T and reportExportType must agree: List&lt;string&gt;
        /// with Excel or JSON gives the heading list, string with Html or Pdf gives concatenated
        /// &lt;th&gt; cells, and any other pairing, such as List&lt;string&gt; with Pdf, returns
        /// default(T), which is null for both supported types.
        /// </summary>
        public static T? GetOnlyHeaders<T>(ReportType reportType, ReportExportType reportExportType, ReportColumnsInfo? reportColumnsInfo = null, Language language = Language.Turkish)
        {
            List<string> returnData = new List<string>();
            // Null when no column info is given. The branches below dereference it only when
            // reportColumnsInfo is non-null, and the null-forgiving ! relies on that. A caller
            // that passes reportColumnsInfo must give it a non-null Columns list, because Contains
            // is called on it directly.
            List<ReportColumnName>? columns = reportColumnsInfo?.Columns;

            // Only Language.English selects English. Every other value, including the default, falls
            // back to Turkish.
            if (language == Language.English)
            {
                // A null reportColumnsInfo means every column of the report, while a non-null one
                // with an empty Columns list means none, so these two cases give different
                // results: all headings versus an empty list or an empty string.
                if (reportColumnsInfo == null)
                {
                    // For ReportType.TopThreats this gives ["Threat Name", "Total"]. A report type
                    // with no rows in the table gives an empty list, not null.
                    returnData = ColumnNamesEn.Where(x => x.ReportType == reportType).Select(x => x.Text).ToList();
                }
                else
                {
                    // Where keeps the table's order, not the order of Columns: for Threats with
                    // Columns = [ReportCount, Name] the result is ["Threat Name", "Report Count"].
                    // Ids in Columns that have no row for this report are dropped without error. A
                    // repeated id in Columns still yields its heading once, because the table is
                    // what is iterated and each report lists an id once.
                    returnData = ColumnNamesEn.Where(x => x.ReportType == reportType && columns!.Contains(x.ReportColumnName)).Select(x => x.Text).ToList();
                }
            }
            else
            {
                // The Turkish branches mirror the English ones line for line, so a change to the
                // filtering has to be made in both places to keep the two languages giving the
                // same columns.
                if (reportColumnsInfo == null)
                {
                    // The same example in Turkish: TopThreats gives ["Tehdit Adı", "Toplam"].
                    returnData = ColumnNamesTr.Where(x => x.ReportType == reportType).Select(x => x.Text).ToList();
                }
                else
                {
                    // The same column-filter rule holds here: the output follows the order of
                    // ColumnNamesTr, whatever the order of Columns.
                    returnData = ColumnNamesTr.Where(x => x.ReportType == reportType && columns!.Contains(x.ReportColumnName)).Select(x => x.Text).ToList();
                }
            }

            // The typeof comparisons on the generic argument are exact, so a request for
            // IEnumerable<string> or IList<string> matches neither check and falls through to
            // default.
            if (typeof(T) == typeof(List<string>))
            {
                // A list requested for Html or Pdf leaves this branch without a return and ends up
                // as null at the bottom.
                if (reportExportType == ReportExportType.Excel || reportExportType == ReportExportType.JSON)
                {
                    // The detour through Convert.ChangeType yields an object that can be cast to
                    // the generic T. The list is built fresh by ToList on each call, so a caller
                    // may change it without touching the shared tables.
                    return (T)Convert.ChangeType(returnData, typeof(T));
                }
            }

            // A string requested for Excel or JSON misses this branch and returns null.
            if (typeof(T) == typeof(string))
            {
                if (reportExportType == ReportExportType.Html || reportExportType == ReportExportType.Pdf)
                {
                    // Starts as the empty string, so a report with no matching rows returns ""
                    // here rather than null.
                    var header = string.Empty;
                    // Each heading becomes one cell, in table order. For TopThreats in English the
                    // result is <th>Threat Name</th><th>Total</th>, with no enclosing <tr>.
                    foreach (var title in returnData)
                    {
                        // Concatenation builds a new string for each heading. The largest report
                        // in the tables has eight columns, so at most eight strings are built.
                        header = header + "<th>" + title + "</th>";
                    }
                    // string is IConvertible and already the target type, so ChangeType hands back
                    // the same text, and the cast to T succeeds.
                    return (T)Convert.ChangeType(header, typeof(T));
                }
            }

            // Reached for any mismatch between T and the export format. It gives null for
            // reference types such as the two supported ones, or the zero value if T is a value
            // type.
            return default;
        }

        /// <summary>
        /// Resolves one template placeholder name to its localized text for a report, as an
        /// extension on the placeholder string. Matching ignores case, so "Title", "TITLE" and
        /// "title" all give the report title. Names that match no case give an empty string rather
        /// than null or an exception.
        /// </summary>
        public static string SetTitleByCulture(this string htmlText, ReportColumnsInfo? reportColumnsInfo, ReportType reportType, Language culture)
        {
            // Headings are always requested as Html, so they come back as <th> cells under the
            // same column filter as GetOnlyHeaders. This filtering and the title lookup both run
            // before the switch, on every call, even when the placeholder needs neither.
            var headers = GetOnlyHeaders<string>(reportType, ReportExportType.Html, reportColumnsInfo, culture);
            // Indexes the title list by the enum's integer value. A report type outside 0 to 34
            // throws ArgumentOutOfRangeException here for any placeholder, including creationtime
            // and unknown names. Only Language.English picks English, matching the Turkish
            // fallback in GetOnlyHeaders.
            var title = culture == Language.English ? TitleListEn[(int)reportType] : TitleListTr[(int)reportType];

            // Lower-casing with the invariant culture keeps the match independent of the server's
            // culture. Under Turkish casing rules a culture-sensitive ToLower would turn "TITLE"
            // into "tıtle" with a dotless ı and miss the constant.
            switch (htmlText.ToLowerInvariant())
            {
                // Header and Title resolve to the same text. For the report type whose integer
                // value is 1 that is "Threats" in English and "Tehditler" otherwise.
                case ReportResourceNames.Header:
                    return title;
                case ReportResourceNames.Title:
                    return title;
                // Returns the whole run of <th> cells. An empty column selection, or a report with
                // no heading rows, returns "".
                case ReportResourceNames.RowHeaders:
                    return headers;
                // The timestamp is taken when this placeholder is resolved, not when the report
                // data was gathered.
                case ReportResourceNames.CreationTime:
                    {
                        if (culture == Language.English)
                        {
                            // The interpolated DateTime uses the current thread culture's default
                            // format, so the date layout follows the server culture, not the
                            // language argument; only the label changes with the language.
                            return $"Creation Time : {DateTime.UtcNow} UTC";
                        }
                        else
                        {
                            // The Turkish label differs only in wording; the timestamp is
                            // formatted exactly as in the English branch.
                            return $"Oluşturulma Zamanı: {DateTime.UtcNow} UTC";
                        }
                    }
            }
            // Any placeholder name outside the four constants resolves to empty text.
            return string.Empty;
        }
    }

    /// <summary>
    /// The ${...} placeholders of the report templates that SetTitleByCulture fills, in lower
    /// case as it compares them.
    /// </summary>
    public static class ReportResourceNames
    {
        /// <summary>
        /// Header and Title are separate placeholders that SetTitleByCulture fills with the same
        /// report title.
        /// </summary>
        public const string Header = "header";
        public const string Title = "title";
        /// <summary>
        /// Filled with &lt;th&gt; cells only, so the surrounding row element has to come from the
        /// template itself.
        /// </summary>
        public const string RowHeaders = "rowheaders";
        /// <summary>
        /// Filled with a localized label followed by the current UTC time.
        /// </summary>
        public const string CreationTime = "creationtime";
    }
}
