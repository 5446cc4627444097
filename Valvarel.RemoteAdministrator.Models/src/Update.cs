/*
 * Describes one update file: its type, versions, target app, operating system, architecture,
 * language, channel and attachment, plus an IsDeleted flag and a cache-clearing flag.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models
{
    public class Update : ITrackableEntity
    {
        /// <summary>
        /// Gives a new Id and sets CreationTime and ModificationTime to the current UTC time; each
        /// value comes from its own UtcNow read, so they may differ slightly.
        /// </summary>
        public Update()
        {
            Id = Guid.NewGuid();
            CreationTime = DateTime.UtcNow;
            ModificationTime = DateTime.UtcNow;
        }
        public UpdateType UpdateType { get; set; }
        public long Version { get; set; }
        public long RealVersion { get; set; }
        public long OldVersion { get; set; }
        public AppTypeFlag AgentType { get; set; }
        public ValvarelOperatingSystemFlag OperatingSystem { get; set; }
        public ArchitectureFlag Architecture { get; set; }
        public Language Language { get; set; }
        public string FileName { get; set; }
        public UpdateChannel Channel { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Nullable, so an update can be stored without a definition time.
        /// </summary>
        public DateTime? DefinitionTime { get; set; }
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime ModificationTime { get; set; }
        public Guid? ModifedByUserId { get; set; }
        /// <summary>
        /// Nullable, so an update can exist without an attachment; Attachment below is the matching
        /// navigation.
        /// </summary>
        public Guid? AttachmentId { get; set; }
        public virtual Attachment Attachment { get; set; }
        public bool ClearCSNCache { get; set; }

    }
}
