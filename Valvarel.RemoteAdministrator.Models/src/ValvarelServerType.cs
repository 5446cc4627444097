/*
 * Roles a server can have; CloudDatabaseServer takes the implicit value 7.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ValvarelServerType
{
    Undefined = 0,
    RemoteAdmin = 1,
    UpdateServer = 2,
    LDAPServer = 3,
    SyslogServer = 4,
    DatabaseServer = 5,
    LogServer = 6,
    CloudDatabaseServer
}
