/*
 * Carries the server's answer to a client update check: version numbers, dates, licence state and
 * flags for how the client should update. DatabaseVersions is a public field that starts as an
 * empty list.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class UpdateCheckResponseForClientDto
{
    public long ApiVersion { get; set; }

    public long DatabaseVersion { get; set; }

    /// <summary>
    /// A public field, not a property, so it is never null on a new instance until something
    /// assigns null.
    /// </summary>
    public List<long> DatabaseVersions = new();

    public long DatabaseDate { get; set; }

    public long ProgramDate { get; set; }

    public bool IsLicenseValid { get; set; }

    public bool IsConsecutiveUpdate { get; set; }

    public bool GetFullDatabase { get; set; }

    public Guid AttachmentId { get; set; }

    public bool ClearCSNCache { get; set; }
}
