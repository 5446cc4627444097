/*
 * Defines the numbered kinds of server task that the program distinguishes.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum ServerTaskType
    {
        /// <summary>
        /// These numbers are kept with stored tasks, so a new type goes after 11 and none is
        /// renumbered.
        /// </summary>
        Undefined = 0,
        Deployment = 1,
        Report = 2,
        Mail = 3,
        LDAPUserSync = 4,
        DatabaseBackup = 5,
        DatabaseRestore = 6,
        ExceptionLogs = 7,
        UpdateInstallers = 8,
        SystemBackup = 9,
        SystemRestore = 10,
        LDAPGroupSync = 11,
        Common = 12,
        CleanDeviceLogs = 13,
        CleanRemovableDiskEventLogs = 14,
        UpdateScanPaths = 15,
        TransferResellerWindowsLogs = 16,
        Policy = 17,
        /// <summary>
        /// No value is written from here on, so each member takes the previous value plus one:
        /// DeleteLdapUser is 18, DeleteUser 19, and so on up to WebApiJob at 32.
        /// </summary>
        DeleteLdapUser,
        DeleteUser,
        ExecuteScript,
        AllReports,
        InventoryReport,
        ScanInventoryReport,
        SnipeitReport,
        SnipeitScanReport,
        ServiceNowLaptopReport,
        ServiceNowComputerReport,
        QualysReport,
        CrowdStrikeReport,
    DeviceReportByMail,
    UpdateDeploymentTaskApproval,
    /// <summary>
    /// A member added after this one takes 33, while one inserted earlier would shift WebApiJob and
    /// every member after the insertion.
    /// </summary>
    WebApiJob
}
}
