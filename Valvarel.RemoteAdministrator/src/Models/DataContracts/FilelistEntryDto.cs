/*
 * Carries a file list entry being created or edited, together with the ids of the devices and
 * groups it applies to. Both selection lists start empty instead of null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class FilelistEntryDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// StringLength caps Description and Fingerprint at 2000 characters each; a null value passes
    /// this check.
    /// </summary>
    [StringLength(2000, ErrorMessage = "Filelist Entry Description must be max 2000 characters.")]
    public string Description { get; set; }

    [StringLength(2000, ErrorMessage = "Filelist Entry Fingerprint must be max 2000 characters.")]
    public string Fingerprint { get; set; }

    public long Size { get; set; }

    public List<Guid> SelectedDevices { get; set; } = new List<Guid>();

    public List<Guid> SelectedGroups { get; set; } = new List<Guid>();

    public bool IsOutOfQuarantine { get; set; }
}
