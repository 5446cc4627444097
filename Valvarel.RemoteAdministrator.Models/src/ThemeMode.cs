/*
 * Theme choice: Dark 1, Light 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ThemeMode
    {
        Undefined = 0,
        Dark = 1,
        Light = 2,
    }
}
