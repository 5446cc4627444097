/*
 * Property states with implicit values Disabled 0, Enabled 1 and Forced 2, so a default value is
 * Disabled.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum PolicyPropertyState
    {
        Disabled,
        Enabled,
        Forced
    }
}
