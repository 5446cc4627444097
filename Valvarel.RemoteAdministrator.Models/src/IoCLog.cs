/*
 * Records one IoC event from an agent: its type, fingerprint, size, URL, file path or process, the
 * location and the scan action taken.
 */
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

public class IoCLog
{
    public Guid Id { get; set; }

    public Guid AgentId { get; set; }

    public virtual Agent Agent { get; set; }

    public Guid? UniqueId { get; set; }

    public DateTime CreationTime { get; set; }

    public IoCType IoCType { get; set; }

    public string Fingerprint { get; set; }

    public long Size { get; set; }

    public string Url { get; set; }

    public string FilePath { get; set; }

    public string Process { get; set; }

    public string Location { get; set; }
    public ScanAction Action { get; set; }
}
