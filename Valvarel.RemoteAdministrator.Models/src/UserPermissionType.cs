/*
 * Permission kinds: LoginEnable 1, RegisterDevice 2, and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

 public enum UserPermissionType
{
    Undefined = 0,
    LoginEnable = 1,
    RegisterDevice = 2,
}
