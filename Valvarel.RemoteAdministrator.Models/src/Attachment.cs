/*
 * Describes a stored file with its version numbers, comment, update type and deleted flag, linked
 * to Update and ResetDatabase records.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models;

public class Attachment
{
    /// <summary>
    /// Gives each new instance a fresh Guid and the current UTC time, so callers need not set
    /// either.
    /// </summary>
    public Attachment()
    {
        Id = Guid.NewGuid();
        CreationTime = DateTime.UtcNow;
    }

    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }
    public string FileName { get; set; }
    public long Version { get; set; }
    public long RealVersion { get; set; }
    public long OldVersion { get; set; }
    public string Comment { get; set; }

    public UpdateType UpdateType { get; set; }

    public bool IsDeleted { get; set; }

    public virtual ICollection<Update> Updates { get; set; } = new List<Update>();
    public virtual ICollection<ResetDatabase> ResetDatabases { get; set; } = new List<ResetDatabase>();
}
