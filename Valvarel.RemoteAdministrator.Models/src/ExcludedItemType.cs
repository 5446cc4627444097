/*
 * Kinds of excluded item: extensions, paths, and Windows or Linux processes.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ExcludedItemType
{
    Undefined = 0,
    ExcludedExtensions = 1,
    ExcludedPaths = 2,
    ExcludedWindowsProcesses = 3,
    ExcludedLinuxProcesses = 4
}
