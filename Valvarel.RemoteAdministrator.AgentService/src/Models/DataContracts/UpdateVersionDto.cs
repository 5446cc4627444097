/*
 * Holds an update package record for transfer. It copies every listed scalar field from an Update
 * entity and wraps the entity's attachment, if present, in an AttachmentDto. The empty constructor
 * leaves all values at their defaults so the object can be filled in afterwards.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class UpdateVersionDto
{
    public UpdateVersionDto() { }

    /// <summary>
    /// The update must not be null, because every line reads from it. Flags such as IsDeleted and
    /// Channel are copied exactly as they are, without filtering.
    /// </summary>
    public UpdateVersionDto(Update update)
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
        RealVersion = update.RealVersion;

        // When the entity has no attachment, Attachment stays null instead of holding an empty
        // DTO.
        if (update.Attachment != null)
        {
            Attachment = new AttachmentDto(update.Attachment);
        }
    }

    public Guid Id { get; set; }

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
