/*
 * Returns a fixed display label for each ServerTaskType from literal strings, with no resource
 * lookup.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions
{
    /// <summary>
    /// Maps each server task type to a display name, English for Language.English and Turkish for any
    /// other language.
    /// </summary>
    public static class ServerTaskTypeExtensions
    {
        /// <summary>
        /// Undefined and any value without a case return an empty string, so a newly added task
        /// type shows a blank name until it gets a case here.
        /// </summary>
        public static string GetName(this ServerTaskType serverTaskType, Language culture)
        {
            switch (serverTaskType)
            {
                case ServerTaskType.Undefined:
                    return string.Empty;
                case ServerTaskType.Deployment:
                    // Each case tests culture != Language.English, so the first literal of every
                    // pair is the non-English label and the second the English one.
                    return culture != Language.English ? "Dağıtım" : "Deployment";
                case ServerTaskType.Report:
                    return culture != Language.English ? "Raporlama" : "Report";
                case ServerTaskType.Mail:
                    return culture != Language.English ? "E-Posta ile Raporla" : "Mail";
                case ServerTaskType.LDAPUserSync:
                    return culture != Language.English ? "LDAP Kullanıcılarını Eşitle" : "LDAP User Sync";
                case ServerTaskType.DatabaseBackup:
                    return culture != Language.English ? "Veritabanı Yedeği" : "Database Backup";
                case ServerTaskType.DatabaseRestore:
                    return culture != Language.English ? "Veritabanı Geri Yükleme" : "Database Restore";
                case ServerTaskType.ExceptionLogs:
                    return culture != Language.English ? "Hata Raporunu Paylaş" : "Share Exception Report";
                case ServerTaskType.UpdateInstallers:
                    return culture != Language.English ? "Dağıtımları Güncelle" : "Update Installers";
                case ServerTaskType.LDAPGroupSync:
                    return culture != Language.English ? "LDAP Grup Senkronizasyonu" : "LDAP Group Sync";
                default:
                    return string.Empty;
            }
        }
    }
}
