/*
 * Copies an Update into a transfer object field by field and keeps every source type. Because
 * nothing is converted, the values come through unchanged. The parameterless constructor lets the
 * object be built empty and filled through setters. The Update constructor reads each field once
 * and wraps the attachment in a new AttachmentDto.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Same data as UpdateVersionDto but keeps the flag enums and the Language enum unconverted,
    /// and has no ValvarelUpdateId.
    /// </summary>
    public class UpdateVersionV2Dto
    {
        public UpdateVersionV2Dto()
        {
        }

        /// <summary>
        /// Each assignment is a direct copy. AgentType, OperatingSystem and Architecture keep every
        /// flag bit the Update holds.
        /// </summary>
        public UpdateVersionV2Dto(Update update)
        {
            Id = update.Id;
            Version = update.Version;
            OldVersion = update.OldVersion;
            UpdateType = update.UpdateType;
            AgentType = update.AgentType;
            OperatingSystem = update.OperatingSystem;
            Architecture = update.Architecture;
            Language = update.Language;
            FileName = update.FileName;
            Channel = update.Channel;
            IsDeleted = update.IsDeleted;
            ClearCSNCache = update.ClearCSNCache;
            // RealVersion is copied beside Version and OldVersion. Nothing here checks how the
            // three relate.
            RealVersion = update.RealVersion;

            // Attachment stays null when the update has none, so readers must check it before use.
            if (update.Attachment != null)
            {
                Attachment = new AttachmentDto(update.Attachment);
            }
        }

        /// <summary>
        /// System.Guid is written in full because this file does not import the System namespace.
        /// </summary>
        public System.Guid Id { get; set; }
        public long Version { get; set; }
        public long OldVersion { get; set; }
        public long RealVersion { get; set; }
        public AttachmentDto Attachment { get; set; }
        public UpdateType UpdateType { get; set; }
        public AppTypeFlag AgentType { get; set; }
        public ValvarelOperatingSystemFlag OperatingSystem { get; set; }
        public ArchitectureFlag Architecture { get; set; }
        public Language Language { get; set; }
        public string FileName { get; set; }
        public UpdateChannel Channel { get; set; }
        public bool IsDeleted { get; set; }
        public bool ClearCSNCache { get; set; }
    }
}
