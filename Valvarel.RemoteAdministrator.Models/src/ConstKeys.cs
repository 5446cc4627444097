/*
 * String keys shared by server task entries. Each key is a const, so every reference uses the same
 * literal. C# inlines const values into the assemblies that use them, so changing a value means
 * rebuilding those assemblies.
 */
namespace Valvarel.RemoteAdministrator.Models;

public static class ConstKeys
{
    public const string ServerTaskEntryInstallerKey = "InstallerId";
    public const string ServerTaskEntryExceptionKey = "ServerTaskEntryException";
    public const string ServerTaskEntrySucceedKey = "ServerTaskEntrySucceed";
    public const string ServerTaskEntryDatabaseBackupKey = "DatabaseBackupId";
    public const string ServerTaskEntryDatabaseRestoreKey = "DatabaseRestoreId";
    public const string ServerTaskEntryReportKey = "ReportId";
    public const string ServerTaskEntrySystemBackupKey = "SystemBackupId";
    public const string ServerTaskEntrySystemRestoreKey = "SystemRestoreId";
}
