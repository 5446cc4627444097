/*
 * Carries a server task id, an installer id, a numeric task id and a cancellation flag.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class DownloadInstallerFromCloud
{
    public DownloadInstallerFromCloud()
    {
    }

    public Guid ServerTaskId { get; set; }
    public Guid InstallerId { get; set; }
    public bool IsCancelled { get; set; }
    public long TaskId { get; set; }
}
