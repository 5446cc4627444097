/*
 * Carries one IoC list entry between the API and its callers: free-text description, user,
 * fingerprint, URL, file path and process fields, an IoCType, a size, and the device and group ids
 * the entry targets.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class IoCListItemDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Each string here is capped at 2000 characters when data-annotation validation runs.
    /// StringLength treats null as valid, so none of these fields is required.
    /// </summary>
    [StringLength(maximumLength: 2000, ErrorMessage = "IoC List Item Description must be max 2000 characters.")]
    public string Description { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "IoC List Item UserName must be max 2000 characters.")]
    public string UserName { get; set; }

    public IoCType IoCType { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "IoC List Item Fingerprint must be max 2000 characters.")]
    public string Fingerprint { get; set; }
    public long Size { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "IoC List Item Url must be max 2000 characters.")]
    public string Url { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "IoC List Item FilePath must be max 2000 characters.")]
    public string FilePath { get; set; }

    [StringLength(maximumLength: 2000, ErrorMessage = "IoC List Item Process must be max 2000 characters.")]
    public string Process { get; set; }
    /// <summary>
    /// Both target lists start empty, so a payload that omits them gives an empty list rather than
    /// null.
    /// </summary>
    public List<Guid> SelectedDevices { get; set; } = new List<Guid>();
    public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
}
