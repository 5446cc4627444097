/*
 * Describes one update package request: the versions it spans, the update kind, and the agent
 * type, platform, architecture and language it targets. It can also carry an optional attachment.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class UpdateRequestDto
{
    public long Version { get; set; }

    public long RealVersion { get; set; }

    public long OldVersion { get; set; }

    public UpdateType UpdateType { get; set; }

    public AppTypeFlag AgentType { get; set; }

    public ValvarelOperatingSystemFlag OperatingSystem { get; set; }

    public ArchitectureFlag Architecture { get; set; }

    public Language Language { get; set; }

    /// <summary>
    /// Nullable, so a request may carry no definition time at all.
    /// </summary>
    public DateTime? DefinitionTime { get; set; }

    public Guid Id { get; set; }

    public AttachmentDto Attachment { get; set; }

    /// <summary>
    /// Set separately from Attachment; nothing here keeps the two consistent.
    /// </summary>
    public bool IsAttachmentExist { get; set; }

    public bool ClearCSNCache { get; set; }
}
