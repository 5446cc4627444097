/*
 * How the database login is authenticated, with zero as Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DatabaseAuthenticationType
{
    Undefined = 0,
    Windows = 1,
    SQL = 2,
    CustomAuthentication = 3
}
