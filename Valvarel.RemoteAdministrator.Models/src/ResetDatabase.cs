/*
 * Tracked entry describing a database reset. It holds five min/max version pairs, target flags for
 * operating system, app type, architecture and language, an update channel, its own Version and an
 * optional Attachment.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ResetDatabase : ITrackableEntity
{
    /// <summary>
    /// Unlike most entities here, the constructor stamps Id and both times. DateTime.UtcNow is read
    /// twice, so the two times can differ slightly.
    /// </summary>
    public ResetDatabase()
    {
        Id = Guid.NewGuid();
        CreationTime = DateTime.UtcNow;
        ModificationTime = DateTime.UtcNow;
    }

    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    /// <summary>
    /// Each Min/Max pair is a pair of longs; nothing here checks that Min does not exceed Max.
    /// </summary>
    public long GmsVersionMin { get; set; }

    public long GmsVersionMax { get; set; }

    public long GbsVersionMin { get; set; }

    public long GbsVersionMax { get; set; }

    public long PesVersionMin { get; set; }

    public long PesVersionMax { get; set; }

    public long UasVersionMin { get; set; }

    public long UasVersionMax { get; set; }
    public long ApiVersionMin { get; set; }

    public long ApiVersionMax { get; set; }

    /// <summary>
    /// Starts false, so a new entry is never marked deleted.
    /// </summary>
    public bool IsDeleted { get; set; } = false;

    public ValvarelOperatingSystemFlag OperatingSystem { get; set; }

    public AppTypeFlag AppType { get; set; }

    public UpdateChannel UpdateChannel { get; set; }

    public ArchitectureFlag Architecture { get; set; }

    public Language Language { get; set; }

    public long Version { get; set; }

    public Guid? AttachmentId { get; set; }

    public virtual Attachment Attachment { get; set; }

    /// <summary>
    /// A plain switch stored with the entry; nothing in this class acts on it.
    /// </summary>
    public bool ClearCSNCache { get; set; }
}
