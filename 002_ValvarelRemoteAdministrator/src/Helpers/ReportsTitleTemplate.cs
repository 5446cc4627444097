using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class ReportsTitleTemplate
    {
        /// <summary>
        /// These are the Turkish column headings, keyed by report type and column id. Within one
        /// report, the order of entries is the order of columns in the exported file. The same
        /// column id can carry different text in different reports; for example, ColumnName1 is a
        /// threat name in one report and a device name in another. This list is public, static and
        /// mutable, and it is shared by every caller in the process.
        /// </summary>
        public static List<HeaderTranslateDto> ColumnNamesTr = new List<HeaderTranslateDto>()
        {
            new(ReportType.FilterThreats, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName2, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName4, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName5, "Raporlanma Sayısı"),

            new(ReportType.FilterTopThreats, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FilterTopThreats, ReportColumnName.ColumnName5, "Toplam"),


            new(ReportType.ColServerThreats, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName2, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName4, "Etkilenen Cihaz Sayısı"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName5, "Raporlanma Sayısı"),

            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName2, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName4, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName5, "Raporlanma Sayısı"),

            new(ReportType.FilterQuarantine, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FilterQuarantine, ReportColumnName.ColumnName5, "Toplam"),

            new(ReportType.FilterEvent, ReportColumnName.ColumnName6, "Tarih (UTC)"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName7, "Tehdit"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName9, "Konum"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName22, "Uygulama"),

            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName6, "Tarih (UTC)"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName7, "Tehdit"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName9, "Konum"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName22, "Uygulama"),

            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName2, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName4, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName5, "Raporlanma Sayısı"),

            new(ReportType.ColServerDevices, ReportColumnName.ColumnName1, "Cihaz Adı"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName12, "Veritabanı Versiyonu"),

            new(ReportType.ColServerAgents, ReportColumnName.ColumnName13, "Uygulama"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName14, "Sürüm"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName15, "Durum"),

            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName16, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName1, "Rapor Adı"),
            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName17, "Durum"),
            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName13, "Tip"),

            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName16, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName1, "Rapor Adı"),
            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName17, "Durum"),
            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName13, "Tip"),

            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName1, "Cihaz Adı"),
            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),

            new(ReportType.ColServerSoftwareLicense, ReportColumnName.ColumnName13, "Tip"),
            new(ReportType.ColServerSoftwareLicense, ReportColumnName.ColumnName18, "Toplam"),

            new(ReportType.ColServerOs, ReportColumnName.ColumnName1, "İşletim Sistemi"),
            new(ReportType.ColServerOs, ReportColumnName.ColumnName18, "Toplam"),

            new(ReportType.FirewallThreats, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName2, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName4, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName5, "Raporlanma Sayısı"),

            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName2, "İlk Görülme Zamanı (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName4, "Etkilenen Cihaz Sayısı"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName5, "Raporlanma Sayısı"),

            new(ReportType.FirewallTopThreatsLast30Days, ReportColumnName.ColumnName1, "Tehdit Adı"),
            new(ReportType.FirewallTopThreatsLast30Days, ReportColumnName.ColumnName5, "Toplam"),

            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName1, "Uygulama Adı"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName19, "Sürüm"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName20, "Yayımcı"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),

            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName1, "Uygulama Adı"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName19, "Sürüm"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName20, "Yayımcı"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),

            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName1, "Uygulama Adı"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName19, "Sürüm"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName20, "Yayımcı"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),

            new(ReportType.FilterEvents, ReportColumnName.ColumnName6, "Tarih (UTC)"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName7, "Tehdit "),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName9, "Konum"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName22, "Uygulama"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName34, "Uygulanan Eylem"),

            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName1, "Cihaz Adı"),
            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName24, "Grup Adı"),

            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName1, "Cihaz Adı"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName21, "IP Adresi"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName11, "İşletim Sistemi"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName12, "Veritabanı Versiyonu"),

            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName1, "Cihaz Adı"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName24, "Grup Adı"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName21, "IP Adresi"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName23, "Toplam Tehdit"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName11, "Platform"),

            new(ReportType.DataLoss, ReportColumnName.ColumnName16, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName25, "Etki Alanları"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName26, "Önem Dereceleri"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName27, "Eylemler"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName28, "Detaylar"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName29, "Kullanıcı Adı"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName30, "Kullanıcı Rolü"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName10, "IP Adresi"),

            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName1, "Uygulama Adı"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName19, "Sürüm"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName20, "Yayımcı"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName8, "Cihaz"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName10, "IP Adresi"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName3, "Son Görülme Zamanı (UTC)"),

            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName16, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName31, "Uygulama Adı"),
            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName32, "Yükleme (MB)"),
            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName33, "İndirme (MB)"),

            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName16, "Oluşturulma Zamanı (UTC)"),
            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName31, "Uygulama Adı"),
            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName32, "Yükleme (MB)"),
            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName33, "İndirme (MB)"),

            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName16, "Oluşturulma Zamanı"),
            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName31, "Uygulama Adı"),
            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName32, "Yükleme (MB)"),
            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName33, "İndirme (MB)")
        };

        /// <summary>
        /// These are the English column headings. For each report, keep the same column ids in the
        /// same order as in ColumnNamesTr, so both languages export the same number of columns in
        /// the same positions. Some texts differ between the languages for the same id, so edit
        /// both lists together.
        /// </summary>
        public static List<HeaderTranslateDto> ColumnNamesEn = new List<HeaderTranslateDto>()
        {
            new(ReportType.FilterThreats, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName2, "First Seen Time (UTC)"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName4, "Affected Device Count"),
            new(ReportType.FilterThreats, ReportColumnName.ColumnName5, "Report Count"),

            new(ReportType.FilterTopThreats, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FilterTopThreats, ReportColumnName.ColumnName5, "Total"),


            new(ReportType.ColServerThreats, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName2, "First Seen Time (UTC)"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName4, "Affected Device Count"),
            new(ReportType.ColServerThreats, ReportColumnName.ColumnName5, "Report Count"),

            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName2, "First Seen Time (UTC)"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName4, "Affected Device Count"),
            new(ReportType.FilterTopQuarantine, ReportColumnName.ColumnName5, "Report Count"),

            new(ReportType.FilterQuarantine, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FilterQuarantine, ReportColumnName.ColumnName5, "Total"),

            new(ReportType.FilterEvent, ReportColumnName.ColumnName6, "Date (UTC)"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName7, "Threat"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName9, "Location"),
            new(ReportType.FilterEvent, ReportColumnName.ColumnName22, "Application"),

            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName6, "Date (UTC)"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName7, "Threat"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName9, "Location"),
            new(ReportType.ColServerQuarantine, ReportColumnName.ColumnName22, "Application"),

            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName2, "First Seen Time (UTC)"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName4, "Affected Device Count"),
            new(ReportType.FilterFirewallThreats, ReportColumnName.ColumnName5, "Report Count"),

            new(ReportType.ColServerDevices, ReportColumnName.ColumnName1, "Device Name"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.ColServerDevices, ReportColumnName.ColumnName12, "Database Version"),

            new(ReportType.ColServerAgents, ReportColumnName.ColumnName13, "Application"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName14, "Version"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.ColServerAgents, ReportColumnName.ColumnName15, "State"),

            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName16, "Creation Time (UTC)"),
            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName1, "Report Name"),
            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName17, "Status"),
            new(ReportType.ColServerServerTasks, ReportColumnName.ColumnName13, "Type"),

            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName16, "Creation Time (UTC)"),
            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName1, "Report Name"),
            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName17, "Status"),
            new(ReportType.ColServerServerTasksLast30Days, ReportColumnName.ColumnName13, "Type"),

            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName1, "Device Name"),
            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.ColServerDevicesNotConnectedMoreThan10Days, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),

            new(ReportType.ColServerSoftwareLicense, ReportColumnName.ColumnName13, "Type"),
            new(ReportType.ColServerSoftwareLicense, ReportColumnName.ColumnName18, "Total"),

            new(ReportType.ColServerOs, ReportColumnName.ColumnName1, "Operating System"),
            new(ReportType.ColServerOs, ReportColumnName.ColumnName18, "Total"),

            new(ReportType.FirewallThreats, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName2, "First Seen Time (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName4, "Affected Device Count"),
            new(ReportType.FirewallThreats, ReportColumnName.ColumnName5, "Report Count"),

            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName2, "First Seen Time (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName4, "Affected Device Count"),
            new(ReportType.FirewallTopThreats, ReportColumnName.ColumnName5, "Report Count"),

            new(ReportType.FirewallTopThreatsLast30Days, ReportColumnName.ColumnName1, "Threat Name"),
            new(ReportType.FirewallTopThreatsLast30Days, ReportColumnName.ColumnName5, "Total"),

            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName1, "Application Name"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName19, "Version"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName20, "Publisher"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DeviceByUsedApp, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),

            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName1, "Application Name"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName19, "Version"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName20, "Publisher"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DevicesWithSpecificApp, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),

            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName1, "Application Name"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName19, "Version"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName20, "Publisher"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DeviceWebApps, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),

            new(ReportType.FilterEvents, ReportColumnName.ColumnName6, "Date (UTC)"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName7, "Threat "),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName9, "Location"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName22, "Application"),
            new(ReportType.FilterEvents, ReportColumnName.ColumnName34, "Status"),

            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName1, "Device Name"),
            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.DeviceWithoutClient, ReportColumnName.ColumnName24, "Group Name"),

            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName1, "Device Name"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName21, "IP Address"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName11, "Operating System"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.DeviceWithAnOutDatedDatabase, ReportColumnName.ColumnName12, "Database Version"),

            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName1, "Device Name"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName24, "Group Name"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName21, "IP Address"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName23, "Total Threat"),
            new(ReportType.DevicesWithMaximumThreat, ReportColumnName.ColumnName11, "Platform"),

            new(ReportType.DataLoss, ReportColumnName.ColumnName16, "Creation Time (UTC)"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName25, "Domains"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName26, "Severities"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName27, "Action"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName28, "Details"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName29, "User Name"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName30, "User Role"),
            new(ReportType.DataLoss, ReportColumnName.ColumnName10, "IP Address"),

            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName1, "Application Name"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName19, "Version"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName20, "Publisher"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName8, "Device"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName10, "IP Address"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName11, "Platform"),
            new(ReportType.ReportWebFilterDevicesTotal, ReportColumnName.ColumnName3, "Last Seen Time (UTC)"),

            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName16, "Creation Time (UTC)"),
            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName31, "Application Name"),
            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName32, "Upload (MB)"),
            new(ReportType.ReportWebFilterInternetMBalanceALL, ReportColumnName.ColumnName33, "Download (MB)"),

            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName16, "Creation Time (UTC)"),
            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName31, "Application Name"),
            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName32, "Upload (MB)"),
            new(ReportType.ReportWebFilterInternetMBalanceDevice, ReportColumnName.ColumnName33, "Download (MB)"),

            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName16, "Creation Time (UTC)"),
            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName31, "Application Name"),
            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName32, "Upload (MB)"),
            new(ReportType.ReportWebFilterInternetMBalanceDeviceAll, ReportColumnName.ColumnName33, "Download (MB)")

        };

        /// <summary>
        /// The trailing numbers mark each list position. A title's position must equal the integer
        /// value of its ReportType, because SetTitleByCulture indexes this list directly. Inserting
        /// or removing an entry shifts every later title onto a different report.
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
        /// This list must have the same length and order as TitleListEn. Both are indexed by the
        /// same ReportType value, and a shorter list throws for the higher report types.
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
        /// This class holds one heading: the report it belongs to, the column id used for
        /// filtering, and the display text.
        /// </summary>
        public class HeaderTranslateDto
        {
            /// <summary>
            /// No validation is done, so a null text is stored as given and would be emitted as an
            /// empty cell.
            /// </summary>
            public HeaderTranslateDto(ReportType reportType, ReportColumnName reportColumnName, string text)
            {
                ReportType = reportType;
                ReportColumnName = reportColumnName;
                Text = text;
            }

            /// <summary>
            /// GetOnlyHeaders filters on this value. Headings with a report type that never matches
            /// are never returned.
            /// </summary>
            public ReportType ReportType { get; set; }

            /// <summary>
            /// This value is matched against ReportColumnsInfo.Columns when a caller restricts the
            /// columns.
            /// </summary>
            public ReportColumnName ReportColumnName { get; set; }
            /// <summary>
            /// This is the display text exactly as shown in the export. Trailing spaces, as in
            /// "Threat ", are kept in the output.
            /// </summary>
            public string Text { get; set; }
        }

        /// <summary>
        /// This method returns headings for one report in one language. Only two combinations
        /// produce a value: T = List&lt;string&gt; with an Excel or JSON export, and T = string
        /// with an HTML or PDF export. Any other pairing returns default, which is null for both
        /// types. For example, asking for List&lt;string&gt; with HTML returns null.
        /// </summary>
        public static T? GetOnlyHeaders<T>(ReportType reportType, ReportExportType reportExportType, ReportColumnsInfo? reportColumnsInfo = null, Language language = Language.Turkish)
        {
            List<string> returnData = new List<string>();
            // When reportColumnsInfo is null, every column defined for the report is returned.
            // When it is given, only the listed columns are returned. An empty Columns list then
            // yields no headings at all.
            List<ReportColumnName>? columns = reportColumnsInfo?.Columns;

            // Only Language.English selects English. Every other value, including the default, falls
            // back to Turkish.
            if (language == Language.English)
            {
                if (reportColumnsInfo == null)
                {
                    returnData = ColumnNamesEn.Where(x => x.ReportType == reportType).Select(x => x.Text).ToList();
                }
                else
                {
                    // The output follows the order of the entries in ColumnNamesEn, not the order
                    // of the requested columns. A column requested twice still appears once.
                    // Requested columns that the report does not define are silently dropped.
                    returnData = ColumnNamesEn.Where(x => x.ReportType == reportType && columns!.Contains(x.ReportColumnName)).Select(x => x.Text).ToList();
                }
            }
            else
            {
                if (reportColumnsInfo == null)
                {
                    returnData = ColumnNamesTr.Where(x => x.ReportType == reportType).Select(x => x.Text).ToList();
                }
                else
                {
                    // This filter has the same ordering and filtering rules as the English branch,
                    // applied to the Turkish table.
                    returnData = ColumnNamesTr.Where(x => x.ReportType == reportType && columns!.Contains(x.ReportColumnName)).Select(x => x.Text).ToList();
                }
            }

            if (typeof(T) == typeof(List<string>))
            {
                if (reportExportType == ReportExportType.Excel || reportExportType == ReportExportType.JSON)
                {
                    // List<string> is not IConvertible. Convert.ChangeType hands the value back
                    // unchanged here only because it already has the target type. The call works
                    // as a cast through object.
                    return (T)Convert.ChangeType(returnData, typeof(T));
                }
            }

            if (typeof(T) == typeof(string))
            {
                // For HTML and PDF exports, the headings are joined into consecutive table-header
                // cells with no surrounding row tag.
                if (reportExportType == ReportExportType.HTML || reportExportType == ReportExportType.PDF)
                {
                    var header = string.Empty;
                    foreach (var title in returnData)
                    {
                        // Each heading text is inserted exactly as stored in the table. For
                        // example, ["Device", "Platform"] becomes
                        // "<th>Device</th><th>Platform</th>". An empty heading list gives an empty
                        // string.
                        header = header + "<th>" + title + "</th>";
                    }
                    // The value is already a string, so ChangeType returns it as is.
                    return (T)Convert.ChangeType(header, typeof(T));
                }
            }

            // This is reached for every unsupported pairing of T and export type, after the
            // heading list has already been built.
            return default;
        }

        /// <summary>
        /// This method resolves one template placeholder for a report. Header and Title both get
        /// the localized report title. RowHeaders gets the th markup. CreationTime gets a timestamp
        /// line. Any other placeholder gets an empty string.
        /// </summary>
        public static string SetTitleByCulture(string htmlText, ReportColumnsInfo? reportColumnsInfo, ReportType reportType, Language culture)
        {
            // The headings are built on every call, even when the placeholder is not RowHeaders.
            // With string and HTML this call never returns null.
            var headers = GetOnlyHeaders<string>(reportType, ReportExportType.HTML, reportColumnsInfo, culture);
            // The title is chosen by list position, not by lookup. Each entry in TitleListEn and
            // TitleListTr must sit at the index equal to its ReportType's integer value. A value
            // past the end of the list throws ArgumentOutOfRangeException.
            var title = culture == Language.English ? TitleListEn[(int)reportType] : TitleListTr[(int)reportType];

            switch (htmlText)
            {
                // Header and Title deliberately resolve to the same text.
                case ReportResourceNames.Header:
                    return title;
                case ReportResourceNames.Title:
                    return title;
                case ReportResourceNames.RowHeaders:
                    return headers;
                case ReportResourceNames.CreationTime:
                    {
                        if (culture == Language.English)
                        {
                            // DateTime.UtcNow is formatted with the current thread culture. The
                            // date layout therefore depends on the server's culture, not on the
                            // language argument.
                            return $"Creation Time : {DateTime.UtcNow} UTC";
                        }
                        else
                        {
                            // The Turkish line has no space before the colon, unlike the English
                            // one. Templates that compare this text must match each form exactly.
                            return $"Oluşturulma Zamanı: {DateTime.UtcNow} UTC";
                        }
                    }
            }
            // Unknown placeholders resolve to an empty string rather than throwing, so they
            // disappear from the rendered template.
            return string.Empty;
        }
    }
}
