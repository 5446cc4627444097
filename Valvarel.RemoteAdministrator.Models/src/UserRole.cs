/*
 * Roles numbered 1–4 explicitly; Valvarel is implicit and equals 5.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum UserRole
    {
        Undefined = 0,
        User = 1,
        Administrator = 2,
        System = 3,
        Partner = 4,
        Valvarel
    }
}
