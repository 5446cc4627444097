/*
 * Group kinds; 0 is Undefined, so an unset value is neither Static nor Dynamic.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public enum GroupEnumeration
{
    Undefined = 0,
    Static = 1,
    Dynamic = 2,
}
