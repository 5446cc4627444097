/*
 * Finds the culture that SQL Server's session language uses and stores the matching .NET culture
 * name as the database date format. FindDatabaseCulture runs one scalar query for the session
 * language's LCID and looks that LCID up in the table that GetSqlMappings builds. It then passes
 * the culture name to ValvarelWebHost.SetDatabaseCultureFormat, using "en-US" as the fallback. No
 * state is kept here between calls, and GetSqlMappings can also be called on its own.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using System.Data.SqlClient;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class DateTimeHelper
    {
        /// <summary>
        /// Reads the session language's LCID from SQL Server and stores the matching .NET culture
        /// used for date formats. "en-US" is used when nothing matches or any step throws; a null
        /// or empty connection string leaves the setting unchanged.
        /// </summary>
        public static void FindDatabaseCulture(string? connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return;
            try
            {
                // Starting from an empty string means a query that returns no row leaves lcid
                // empty. No table entry has an empty LCID, so that case ends in the "en-US"
                // fallback.
                string lcid = string.Empty;
                // The connection is opened inside the try, so an unreachable server or a failed
                // login lands in the catch and sets "en-US".
                using (var cn = new SqlConnection(connectionString))
                {
                    // @@LANGUAGE is the current session language, so a login with its own default
                    // language can give a result that differs from the server default.
                    var command = "SELECT lcid FROM sys.syslanguages WHERE name = @@LANGUAGE";
                    using (var cmd = new SqlCommand(command, cn))
                    {
                        cn.Open();
                        // ExecuteScalar gives the first column of the first row, or null when
                        // there are no rows. A DBNull value would turn into an empty string
                        // through ToString and also fall back to "en-US".
                        object result = cmd.ExecuteScalar();
                        if (result != null)
                        {
                            lcid = result.ToString();
                        }
                        cn.Close();
                    }
                }

                // LCIDs are compared as strings, e.g. "1055" maps to "Tr-TR".
                var sqlCulture = GetSqlMappings()?.FirstOrDefault(x => x.LCID == lcid);
                // GetSqlMappings always returns a new list, so the null-conditional never skips
                // the lookup. Only the first matching entry is used. For example, a session in
                // Turkish returns "1055" and stores "Tr-TR", while an LCID missing from the table,
                // such as "1081", stores "en-US".
                ValvarelWebHost.SetDatabaseCultureFormat(sqlCulture is not null ? sqlCulture.SpecificCulture : "en-US");
            }
            catch (Exception)
            {
                ValvarelWebHost.SetDatabaseCultureFormat("en-US");
            }
        }

        /// <summary>
        /// Table of SQL Server language aliases, their LCIDs and .NET culture names. A new list is
        /// built on every call, so callers may change it freely.
        /// </summary>
        public static List<SqlCultureModel> GetSqlMappings()
        {
            // Culture names are stored with the casing shown, for example "Tr-TR" and "Cs-CZ", and
            // passed on unchanged. Finnish maps to the neutral name "fi" rather than a
            // region-specific one. Each LCID appears once, so the first-match lookup cannot pick
            // between duplicates.
            List<SqlCultureModel> SqlMappings = new List<SqlCultureModel> {
            new SqlCultureModel { Alias = "English", LCID = "1033", SpecificCulture = "en-US" },
            new SqlCultureModel { Alias = "German", LCID = "1031", SpecificCulture = "de-DE" },
            new SqlCultureModel { Alias = "French", LCID = "1036", SpecificCulture = "fr-FR" },
            new SqlCultureModel { Alias = "Japanese", LCID = "1041", SpecificCulture = "ja-JP" },
            new SqlCultureModel { Alias = "Danish", LCID = "1030", SpecificCulture = "da-DK" },
            new SqlCultureModel { Alias = "Spanish", LCID = "3082", SpecificCulture = "es-ES" },
            new SqlCultureModel { Alias = "Italian", LCID = "1040", SpecificCulture = "it-IT" },
            new SqlCultureModel { Alias = "Dutch", LCID = "1043", SpecificCulture = "nl-NL" },
            new SqlCultureModel { Alias = "Norwegian", LCID = "2068", SpecificCulture = "nn-NO" },
            new SqlCultureModel { Alias = "Portuguese", LCID = "2070", SpecificCulture = "pt-PT" },
            new SqlCultureModel { Alias = "Finnish", LCID = "1035", SpecificCulture = "fi" },
            new SqlCultureModel { Alias = "Swedish", LCID = "1053", SpecificCulture = "sv-SE" },
            new SqlCultureModel { Alias = "Czech", LCID = "1029", SpecificCulture = "Cs-CZ" },
            new SqlCultureModel { Alias = "Hungarian", LCID = "1038", SpecificCulture = "Hu-HU" },
            new SqlCultureModel { Alias = "Polish", LCID = "1045", SpecificCulture = "Pl-PL" },
            new SqlCultureModel { Alias = "Romanian", LCID = "1048", SpecificCulture = "Ro-RO" },
            new SqlCultureModel { Alias = "Croatian", LCID = "1050", SpecificCulture = "hr-HR" },
            new SqlCultureModel { Alias = "Slovak", LCID = "1051", SpecificCulture = "Sk-SK" },
            new SqlCultureModel { Alias = "Slovenian", LCID = "1060", SpecificCulture = "Sl-SI" },
            new SqlCultureModel { Alias = "Greek", LCID = "1032", SpecificCulture = "El-GR" },
            new SqlCultureModel { Alias = "Bulgarian", LCID = "1026", SpecificCulture = "bg-BG" },
            new SqlCultureModel { Alias = "Russian", LCID = "1049", SpecificCulture = "Ru-RU" },
            new SqlCultureModel { Alias = "Turkish", LCID = "1055", SpecificCulture = "Tr-TR" },
            new SqlCultureModel { Alias = "British English", LCID = "2057", SpecificCulture = "en-GB" },
            new SqlCultureModel { Alias = "Estonian", LCID = "1061", SpecificCulture = "Et-EE" },
            new SqlCultureModel { Alias = "Latvian", LCID = "1062", SpecificCulture = "lv-LV" },
            new SqlCultureModel { Alias = "Lithuanian", LCID = "1063", SpecificCulture = "lt-LT" },
            new SqlCultureModel { Alias = "Brazilian", LCID = "1046", SpecificCulture = "pt-BR" },
            new SqlCultureModel { Alias = "Traditional Chinese", LCID = "1028", SpecificCulture = "zh-TW" },
            new SqlCultureModel { Alias = "Korean", LCID = "1042", SpecificCulture = "Ko-KR" },
            new SqlCultureModel { Alias = "Simplified Chinese", LCID = "2052", SpecificCulture = "zh-CN" },
            new SqlCultureModel { Alias = "Arabic", LCID = "1025", SpecificCulture = "ar-SA" },
            new SqlCultureModel { Alias = "Thai", LCID = "1054", SpecificCulture = "Th-TH" }
            };
            return SqlMappings;
        }
    }
}
