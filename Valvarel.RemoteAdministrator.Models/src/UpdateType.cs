/*
 * Update kinds: Database 1, System 2, FullDatabase 3, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum UpdateType
    {
        Undefined = 0,
        Database = 1,
        System=2,
        FullDatabase=3,
    }
}
