/*
 * Outcomes of a forgotten-password request, with zero as Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ForgotPasswordResult
{
    Undefined = 0,
    NewPassword = 1,
    Failed = 2,
    Success = 3

}
