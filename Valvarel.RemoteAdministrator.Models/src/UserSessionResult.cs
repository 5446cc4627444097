/*
 * Session outcome: Failed 1, Success 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum UserSessionResult
    {
        Undefined = 0,
        Failed = 1,
        Success = 2,
    }
}
