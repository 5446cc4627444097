/*
 * Maps a database cleanup category to a display label. The label is English when the culture is
 * exactly "en" and Turkish for any other culture string, null included.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class DatabaseCleanupHelper
    {
        public static string CheckFlag(DatabaseCleanupFlag value, string culture)
        {
            // Starts empty, so any value that equals none of the listed members returns an empty
            // string.
            string getCleanUpFlag = string.Empty;
            // Labels are not always the member names; for example, UpdatesFromMasterRepository
            // shows as just "Updates".
            switch (value)
            {
                case DatabaseCleanupFlag.UpdatesFromMasterRepository:
                    // The culture test is an exact, case-sensitive comparison, so "en-US" or "EN"
                    // gets the Turkish labels.
                    getCleanUpFlag = culture == "en" ? "Updates" : "Güncellemeler"; break;
                case DatabaseCleanupFlag.ServerTasks:
                    getCleanUpFlag = culture == "en" ? "ServerTasks" : "Sunucu Görevleri"; break;
                case DatabaseCleanupFlag.ClientTasks:
                    getCleanUpFlag = culture == "en" ? "Client Tasks" : "İstemci Görevleri"; break;
                case DatabaseCleanupFlag.FileThreats:
                    getCleanUpFlag = culture == "en" ? "File Threats" : "Dosya Tehditleri"; break;
                case DatabaseCleanupFlag.UrlThreats:
                    getCleanUpFlag = culture == "en" ? "URL Threats" : "URL Tehditleri"; break;
                case DatabaseCleanupFlag.AuditLogs:
                    getCleanUpFlag = culture == "en" ? "Audit Logs" : "Denetim Günlüğü"; break;
                case DatabaseCleanupFlag.ExceptionLogs:
                    getCleanUpFlag = culture == "en" ? "Exception Logs" : "Hata Raporu"; break;
                case DatabaseCleanupFlag.CommandLineLogs:
                    getCleanUpFlag = culture == "en" ? "Command Line Logs" : "Komut Satırı İşlemleri"; break;
                case DatabaseCleanupFlag.FileIntegrity:
                    getCleanUpFlag = culture == "en" ? "File Integrity" : "Dosya Bütünlüğü"; break;
                case DatabaseCleanupFlag.InternetActivity:
                    getCleanUpFlag = culture == "en" ? "Internet Activity" : "İnternet Aktiviteleri"; break;
                case DatabaseCleanupFlag.MediaActivity:
                    getCleanUpFlag = culture == "en" ? "Media Activity" : "Medya Aktiviteleri";
                    break;
            }
            return getCleanUpFlag;
        }
    }
}
