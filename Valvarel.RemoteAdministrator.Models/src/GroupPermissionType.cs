/*
 * Group permission kinds (task, process or allow), with zero unset.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum GroupPermissionType
{
    Undefined = 0,
    GroupTask = 1,
    GroupProcess = 2,
    Allow = 3
}
