/*
 * Maps each UserRole to an English or Turkish label held as literal strings.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions
{
    public static class UserRoleExtensions
    {
        /// <summary>
        /// Defaults to English, and any other Language gets the Turkish label. Undefined and values
        /// without a case give an empty string.
        /// </summary>
        public static string GetLocalizedName(this UserRole userRole, Language culture = Language.English)
        {
            switch (userRole)
            {
                case UserRole.Undefined:
                    return string.Empty;
                case UserRole.User:
                    return culture != Language.English ? "Kullanıcı" : "User";
                case UserRole.Administrator:
                    return culture != Language.English ? "Yönetici" : "Administrator";
                case UserRole.System:
                    return culture != Language.English ? "Sistem" : "System";
                case UserRole.Partner:
                    return culture != Language.English ? "Bayi" : "Partner";
                default:
                    return string.Empty;
            }
        }
    }
}
