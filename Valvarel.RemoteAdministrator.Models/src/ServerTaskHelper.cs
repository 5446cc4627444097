/*
 * Creates server task and task entry objects and builds localized names for exported files.
 * GenerateFileName picks the extension from the export type. For report exports it gets the base
 * name from GenerateReportTypeName, then adds a UTC timestamp. GenerateReportTypeName picks an
 * English or Turkish name for each report type, may add a group prefix and a chart suffix, and
 * passes custom template names through ClearTurkishCharacter. Every method is static and no state
 * is shared. The only choice between languages is whether culture equals Language.English, so
 * every other Language value gets the Turkish text.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Linq;
using System.Text;

namespace Valvarel.RemoteAdministrator.Models {
    /// <summary>
    /// Factory methods for server tasks and their entries, plus localized file names for report and
    /// backup exports.
    /// </summary>
    public class ServerTaskHelper {
        /// <summary>
        /// SuccessMessage always starts empty; ErrorMessage defaults to an empty string rather than
        /// null.
        /// </summary>
        public static ServerTask CreateServerTask(string name, ServerTaskStatus serverTaskStatus, ServerTaskType serverTaskType, string errorMessage = "", Guid? userId = null) {
            // Only these six properties are set here, and none of the arguments is checked. A null
            // or empty name is stored as given. Because ErrorMessage defaults to "", a task
            // created without an error message still has a non-null string.
            return new ServerTask {
                Name = name,
                Status = serverTaskStatus,
                Type = serverTaskType,
                ErrorMessage = errorMessage,
                SuccessMessage = "",
                CreatedByUserId = userId,
            };
        }

        /// <summary>
        /// Key and value are both strings and sit next to each other in the parameter list, so
        /// swapping them still compiles. Note that the parameter order is key, value, type, while
        /// the initializer lists Key, Type, Value. The serverTaskId is stored as given, and nothing
        /// here checks that a task with that id exists.
        /// </summary>
        public static ServerTaskEntry CreateServerTaskEntry(string key, string value, ServerTaskEntryType serverTaskEntryType, Guid serverTaskId, Guid? userId = null) {
            // The entry is linked to its task only through ServerTaskId; no navigation property is
            // set.
            return new ServerTaskEntry {
                Key = key,
                Type = serverTaskEntryType,
                Value = value,
                ServerTaskId = serverTaskId,
                CreatedByUserId = userId
            };
        }

        /// <summary>
        /// Builds "&lt;name&gt;_&lt;UTC timestamp&gt;.&lt;ext&gt;", for example
        /// "Threats_20240105093015123.pdf". Any culture other than English gets the Turkish name.
        /// An unknown export type returns null.
        /// </summary>
        public static string GenerateFileName(Language culture, ReportType reportType, ReportExportType exportReportType, bool isSelectedGroups = false, GraphicalReportType graphicalReport = GraphicalReportType.Undefined, string reportTemplateName = "")
        {
            // Every case that returns a name formats DateTime.UtcNow with "yyyyMMddHHmmssfff".
            // That gives 17 digits running from the year down to milliseconds, so names of the
            // same kind sort by creation time. Because the time is UTC, the server's time zone
            // does not change it. Two calls within the same millisecond with the same arguments
            // give the same name.
            switch (exportReportType)
            {
                // An Excel export yields the base name, an underscore, the timestamp and ".xlsx".
                case ReportExportType.Excel:
                    {
                        // Excel and CSV always pass GraphicalReportType.Undefined, so these names
                        // never get a chart suffix, whatever the caller asks for.
                        return GenerateReportTypeName(culture, reportType, isSelectedGroups, graphicalReport: GraphicalReportType.Undefined, reportTemplateName) + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".xlsx";
                    }

                // CSV uses the same base name as Excel; only the extension differs.
                case ReportExportType.Csv:
                    {
                        return GenerateReportTypeName(culture, reportType, isSelectedGroups, graphicalReport: GraphicalReportType.Undefined, reportTemplateName) + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".csv";
                    }

                // Trace: English, ReportType.Threats, isSelectedGroups true and
                // GraphicalReportType.Bar give "Threats", then "Group_Based_Threats", then
                // "Group_Based_Threats_Bar_Chart". Adding "_", the 17-digit timestamp and ".pdf"
                // completes the name.
                case ReportExportType.Pdf:
                    {
                        // Only PDF and HTML pass graphicalReport on, so only they can end in a
                        // chart suffix such as "_Bar_Chart".
                        return GenerateReportTypeName(culture, reportType, isSelectedGroups, graphicalReport, reportTemplateName) + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".pdf";
                    }

                // HTML follows the PDF path exactly, chart suffix included, and only the extension
                // changes.
                case ReportExportType.Html:
                    {
                        return GenerateReportTypeName(culture, reportType, isSelectedGroups, graphicalReport, reportTemplateName) + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".html";
                    }

                case ReportExportType.Bak:
                    {
                        // Backups ignore the report type and the template name; only the language
                        // and the timestamp vary.
                        var fileTypeName = culture == Language.English ? "LansaRaSecurityCenter_Backup" : "LansaRaSecurityCenter_Yedekle";

                        // The name is the fixed English or Turkish backup prefix, an underscore,
                        // the timestamp and ".bak". isSelectedGroups and graphicalReport are
                        // ignored here as well.
                        return fileTypeName + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
                    }

                // Zip exports get their own system-backup prefix, so a ".zip" archive and a ".bak"
                // file made at the same moment still differ in their prefixes as well as their
                // extensions.
                case ReportExportType.Zip:
                    {
                        var fileTypeName = culture == Language.English ? "LansaRaSecurityCenter_SystemBackup" : "LansaRaSecurityCenter_SistemYedegi";

                        return fileTypeName + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".zip";
                    }


                // Any ReportExportType value without a case, including one made by casting an
                // integer, ends up here.
                default:
                    break;
            }

            // Callers must check for null before joining this result into a path or writing a file
            // with it.
            return null;
        }

        /// <summary>
        /// Returns a report name with no extension. It adds a group prefix when isSelectedGroups is
        /// set and a chart suffix when a chart type is given.
        /// </summary>
        public static string GenerateReportTypeName(Language culture, ReportType reportType, bool isSelectedGroups = false, GraphicalReportType graphicalReport = GraphicalReportType.Undefined, string reportTemplateName = "")
        {
            // Every branch below assigns fileName, including the default. The result can be empty
            // only when a custom template name is made up entirely of non-spacing marks, because
            // ClearTurkishCharacter then removes every character.
            var fileName = string.Empty;

            // Each case picks between a fixed English and a fixed Turkish text. The English texts
            // do not always repeat the enum name, so searching for an enum name may not find the
            // file name it produces.
            switch (reportType)
            {
                case ReportType.Threats:
                    {
                        fileName = culture == Language.English ? "Threats" : "Tehditler"; ;
                        break;
                    }
                case ReportType.TopThreats:
                    {
                        fileName = culture == Language.English ? "Top_Threats" : "Son_Tehditler";
                        break;
                    }
                case ReportType.FileThreats:
                    {
                        fileName = culture == Language.English ? "File_Threats" : "Dosya_Tehditleri";
                        break;
                    }
                case ReportType.TopFileThreats:
                    {
                        fileName = culture == Language.English ? "File_Top_Threats" : "Son_Dosya_Tehditleri";
                        break;
                    }
                case ReportType.FileThreatsLast30Days:
                    {
                        fileName = culture == Language.English ? "File_Threats_Last_30_Days" : "Son_30_Gun_Icerisindeki_Dosya_Tehditleri"; ;
                        break;
                    }
                case ReportType.Quarantine:
                    {
                        fileName = culture == Language.English ? "Quarantine" : "Karantina";
                        break;
                    }
                case ReportType.ThreatsLast30Days:
                    {
                        fileName = culture == Language.English ? "Threats_Last_30_Days" : "Son_30_Gun_Icerisindeki_Tehditler"; ;
                        break;
                    }
                case ReportType.QuarantineLast30Days:
                    {
                        fileName = culture == Language.English ? "Quarantine_Last_30_Days" : "Son_30_Gun_Icerisindeki_Karantina"; ;
                        break;
                    }
                case ReportType.Devices:
                    {
                        fileName = culture == Language.English ? "Devices" : "Cihazlar";
                        break;
                    }
                case ReportType.Agents:
                    {
                        // The Turkish name for Agents is not a word-for-word counterpart of the
                        // English "Agents".
                        fileName = culture == Language.English ? "Agents" : "LansaRa_Uygulamalari";
                        break;
                    }
                case ReportType.ServerTasks:
                    {
                        fileName = culture == Language.English ? "Server_Tasks" : "Sunucu_Gorevleri"; ;
                        break;
                    }
                case ReportType.ServerTasksLast30Days:
                    {
                        fileName = culture == Language.English ? "Server_Tasks_Last_30_Days" : "Son_30_Gun_Icerisindeki_Sunucu_Gorevleri";
                        break;
                    }
                case ReportType.ComputersNotConnectedMoreThan10Days:
                    {
                        fileName = culture == Language.English ? "Computers_Not_Connected_More_Than_10_Days" : "10_Gunden_Fazla_Baglanti_Kurmayan_Cihazlar";
                        break;
                    }
                case ReportType.LastConnection:
                    {
                        fileName = culture == Language.English ? "Last_Connection" : "Son_Baglantilar";
                        break;
                    }
                case ReportType.OperatingSystems:
                    {
                        fileName = culture == Language.English ? "Operating_Systems" : "Isletim_Sistemleri";
                        break;
                    }
                case ReportType.FirewallThreats:
                    {
                        fileName = culture == Language.English ? "Firewall_Threats" : "Guvenlik_Duvari_Tehditleri"; ;
                        break;
                    }
                case ReportType.FirewallThreatsLast30Days:
                    {
                        fileName = culture == Language.English ? "Firewall_Threats_Last_30_Days" : "Son_30_Gun_Icerisindeki_Guvenlik_Duvari_Tehditleri"; ;
                        break;
                    }
                case ReportType.FirewallTopThreats:
                    {
                        fileName = culture == Language.English ? "Firewall_Top_Threats" : "Sistemde_Gorulen_Son_Guvenlik_Duvari_Tehditleri"; ;
                        break;
                    }
                case ReportType.DevicesThatInstalledSpecificApp:
                    {
                        fileName = culture == Language.English ? "Devices_That_Installed_Specific_App" : "Belli_Bir_Uygulama_Yuklu_Olan_Cihazlar";
                        break;
                    }
                case ReportType.ThreatLogs:
                    {
                        fileName = culture == Language.English ? "Threat_Logs" : "Tehdit_Gunlukleri";
                        break;
                    }
                case ReportType.AgentNotInstalled:
                    {
                        // The English name describes the devices
                        // ("Devices_without_Client_Installed") rather than repeating the enum name
                        // AgentNotInstalled.
                        fileName = culture == Language.English ? "Devices_without_Client_Installed" : "Istemci_Yuklu_Olmayan_Cihazlar";
                        break;
                    }
                case ReportType.NeedUpdate:
                    {
                        // NeedUpdate likewise gets a descriptive name,
                        // "Devices_with_an_Outdated_Database".
                        fileName = culture == Language.English ? "Devices_with_an_Outdated_Database" : "Veritabani_Guncel_Olmayan_Cihazlar";
                        break;
                    }
                case ReportType.Custom:
                    {
                        // With no template name, a custom report falls back to a fixed localized
                        // name.
                        if (reportTemplateName is null || reportTemplateName == "")
                        {
                            // This fixed fallback is used both for null and for "", and it is
                            // localized like the other fixed names.
                            fileName = culture == Language.English ? "Custom_Reports" : "Ozellestirilmis_Raporlar";
                        }
                        else
                        {
                             // Spaces become underscores before the diacritics are removed. For
                             // example "Aylık Özet" becomes "Aylik_Ozet".
                             reportTemplateName = reportTemplateName.Replace(" ", "_");
                            
                            // When a template name is given, culture plays no part: the same
                            // template yields the same name in both languages. Diacritics are
                            // stripped even for English callers. Underscores already in the name
                            // are kept, and characters that are not allowed in file names are not
                            // removed.
                            fileName = ClearTurkishCharacter(reportTemplateName);
                        }
                        // The group-prefix check below excludes Custom. A custom name is therefore
                        // never given a group prefix, but it can still get a chart suffix.
                        break;
                    }
                case ReportType.InfectedDevices:
                    {
                        fileName = culture == Language.English ? "Infected_Devices" : "Tehdit_Tespit_Edilen_Cihazlar";
                        break;
                    }
                case ReportType.ApplicationsOnDevices:
                    {
                        fileName = culture == Language.English ? "Applications_On_Devices" : "Cihazlardaki_Uygulamalar";
                        break;
                    }
                case ReportType.HardwaresOnDevices:
                    {
                        fileName = culture == Language.English ? "Hardwares_On_Devices" : "Cihazlardaki_Donanimlar";
                        break;
                    }
                case ReportType.ApplicationsOnSelectedDevicesAndOrGroups:
                    {
                        // This report's name already speaks of selected devices and groups, which
                        // is why the group-prefix step skips it.
                        fileName = culture == Language.English ? "Applications_On_Selected_Devices_And_Or_Groups" : "Secilen_Cihaz_Ve_Veya_Gruplardaki_Uygulamalar";
                        break;
                    }
                case ReportType.AuditLogs:
                    {
                        fileName = culture == Language.English ? "Audit_Logs" : "Denetim_Gunlukleri";
                        break;
                    }
                case ReportType.PatchNeededApplications:
                    {
                        fileName = culture == Language.English ? "Patch_Needed_Applications" : "Yama_Gereken_Uygulamalar";
                        break;
                    }
                case ReportType.InternetActivities:
                    {
                        fileName = culture == Language.English ? "Internet_Activities" : "Internet_Aktiviteleri";
                        break;
                    }
                case ReportType.InternetActivitiesLast30Days:
                    {
                        fileName = culture == Language.English ? "Internet_Activities_Last_30_Days" : "Son_30_Gun_Icerisindeki_Internet_Aktiviteleri";
                        break;
                    }
                case ReportType.TopInternetActivities:
                    {
                        fileName = culture == Language.English ? "Top_Internet_Activities" : "Son_Internet_Aktiviteleri";
                        break;
                    }
                case ReportType.ThreatDetails:
                    {
                        fileName = culture == Language.English ? "Threat_Details" : "Tehdit_Detaylari"; ;
                        break;
                    }
                case ReportType.DeactivatedUsers:
                    {
                        // This Turkish name keeps the dotless ı, unlike the other fixed names.
                        fileName = culture == Language.English ? "Deactivated_Users" : "Pasif_Hale_Getirilen_Kullanıcılar";
                        break;
                    }
                // Any report type not listed here gets the generic name "Report" or "Rapor".
                default:
                    {
                        // Report types without a case, such as a newly added enum member or a cast
                        // integer, get this generic name instead of an error, so unrelated reports
                        // can share a base name.
                        fileName = culture == Language.English ? "Report" : "Rapor";
                        break;
                    }
            }

            // These two types are skipped because one is already about selected devices or groups,
            // and a custom name comes from its template.
            if (isSelectedGroups && reportType != ReportType.ApplicationsOnSelectedDevicesAndOrGroups && reportType != ReportType.Custom)
            {
                // For example, AllThreats with selected groups in English gives
                // "Group_Based_Threats".
                fileName = culture == Language.English ? "Group_Based_" + fileName : "Grup_Bazli_" + fileName;
            }

            // The chart suffix is added after the group prefix, so a name always reads prefix,
            // base, suffix, as in "Grup_Bazli_Tehditler_Pasta_Grafigi".
            // GraphicalReportType.Undefined and any value without a case leave the name unchanged.
            switch (graphicalReport)
            {
                // Each chart case adds its English or Turkish suffix using the same culture test
                // as the base name.
                case GraphicalReportType.Line:
                    fileName = culture == Language.English ? fileName + "_Line_Chart" : fileName + "_Cizgi_Grafigi";
                    break;
                case GraphicalReportType.Bar:
                    fileName = culture == Language.English ? fileName + "_Bar_Chart" : fileName + "_Cubuk_Grafigi";
                    break;
                case GraphicalReportType.Pie:
                    fileName = culture == Language.English ? fileName + "_Pie_Chart" : fileName + "_Pasta_Grafigi";
                    break;
                case GraphicalReportType.Doughnut:
                    fileName = culture == Language.English ? fileName + "_Doughnut_Chart" : fileName + "_Halka_Grafigi";
                    break;
                default:
                    break;
            }

            // The result has neither a timestamp nor an extension; GenerateFileName adds both.
            // Callers that use this method on its own, for example for a display title, get the
            // bare name.
            return fileName;
        }

        /// <summary>
        /// Removes combining marks, so ş becomes s, ğ becomes g and ö becomes o. Dotless ı is not a
        /// decomposed letter, so it is replaced separately.
        /// </summary>
        public static string ClearTurkishCharacter(string reportTemplateName)
        {
            // FormD splits each accented letter into its base letter and a separate combining
            // mark.
            var normalized = reportTemplateName.Normalize(NormalizationForm.FormD);

            var withoutDiacritics = string.Join("", normalized.Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark));

            // ı karakterini i ile değiştir
            return withoutDiacritics.Replace("ı", "i");
        }

    }
}
