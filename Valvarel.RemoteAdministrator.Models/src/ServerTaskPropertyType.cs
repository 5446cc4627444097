/*
 * Task kinds with 1–4 explicit, then DeleteLdapUser 5 through UpdateAndRestartApplicationByVersion
 * 11 numbered implicitly.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ServerTaskPropertyType
{
    Undefined = 0,
    MailType = 1,
    LDAPUserSync = 2,
    DatabaseBackup = 3,
    UpdateInstallers = 4,
    DeleteLdapUser,
    ExecuteScript,
    UpdateParameter,
    UpdateApplication,
    UpdateApplicationByVersion,
    UpdateAndRestartApplication,
    UpdateAndRestartApplicationByVersion
}
