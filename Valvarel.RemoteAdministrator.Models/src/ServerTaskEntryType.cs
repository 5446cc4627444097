/*
 * Value kinds for a task entry; Id is implicit and equals 6.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ServerTaskEntryType
{
    Undefined = 0,
    IntType = 1,
    StringType = 2,
    BoolType = 3,
    JSON = 4,
    Html = 5,
    Id
}
