/*
 * Turns a NotificationType into a display name in Turkish or English, choosing the language from a
 * culture string.
 */
namespace Valvarel.RemoteAdministrator.Models.Extensions;

public static class NotificationTypeExtensions
{
    /// <summary>
    /// Only the exact string "tr" selects Turkish, so "tr-TR", "TR" or null all give the English
    /// name.
    /// </summary>
    public static string GetNotificationNameString(this NotificationType type, string culture)
    {
        // Starting empty means an enum value with no case returns an empty string instead of
        // throwing.
        string name = string.Empty;

        // Each case sets both language variants, so a new notification type needs its own case
        // here or its name shows as blank.
        switch (type)
        {
            case NotificationType.LicenseKeyUserLimitWarning:
                name = culture == "tr" ? "Lisans anahtarı kullanıcı limiti uyarısı" : "License key user limit warning";
                break;
            case NotificationType.LicenseKeyExpiredWarning:
                name = culture == "tr" ? "Lisans anahtarı süre uyarısı" : "License key expiry warning";
                break;
            case NotificationType.OutdatedDatabaseWarning:
                name = culture == "tr" ? "Güncel olmayan veritabanı uyarısı" : "Outdated database warning";
                break;
            case NotificationType.FailedServerTaskAlert:
                name = culture == "tr" ? "Başarısız sunucu görevi uyarısı" : "Failed server task alert";
                break;
            case NotificationType.OfflineDeviceAlert:
                name = culture == "tr" ? "Çevrim dışı cihaz uyarısı" : "Offline device alert";
                break;
            case NotificationType.MaliciousAttackAlert:
                name = culture == "tr" ? "Tehdit uyarısı" : "Threat alert";
                break;
            case NotificationType.FirewallAttackAlert:
                name = culture == "tr" ? "Güvenlik duvarı tehdidi uyarısı" : "Firewall threat alert";
                break;
            case NotificationType.MaliciousFileAttackAlert:
                name = culture == "tr" ? "Dosya tehdidi uyarısı" : "File threat alert";
                break;
            case NotificationType.CurrentInstallerAlert:
                name = culture == "tr" ? "Güncel yükleyici uyarısı" : "Current installer alert";
                break;
            case NotificationType.NewDeviceAlert:
                name = culture == "tr" ? "Yeni cihaz uyarısı" : "New device alert";
                break;
            case NotificationType.ProtectionDisabledWarning:
                name = culture == "tr" ? "Koruma devre dışı uyarısı" : "Protection disabled warning";
                break;
            case NotificationType.HardwareChangeWarning:
                name = culture == "tr" ? "Donanım değişim uyarısı" : "Hardware change warning";
                break;
            case NotificationType.GroupChangeWarning:
                name = culture == "tr" ? "Grup değişim uyarısı" : "Group change warning";
                break;
            // This name uses title case and a different word order from the others, so comparisons
            // against these strings must match it exactly.
            case NotificationType.MediaPermissionWarning:
                name = culture == "tr" ? "Harici Medya Kullanım Uyarısı" : "Usage External Media Warning";
                break;
        }

        return name;
    }
}
