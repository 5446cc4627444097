namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// Display names of the built-in scheduled tasks.
/// </summary>
public static class ToolLocalization
{
    public const string FullScanTask = "Full Scan Task";

    public const string QuickScanTask = "Quick Scan Task";

    public const string PeriodicFullScanTask = "Periodic Full Scan Task";
}
