/*
 * Database engines the context can target, with zero left as Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DatabaseType
{
    Undefined = 0,
    SqlServer = 1,
    PostgreSql = 2,
    MySql = 3
}
