/*
 * Lists one file whitelist entry with its owner, fingerprint, size and assignment counts;
 * FileListDtoProfile fills it. IsEditable stays true unless something sets it.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class FilelistDto
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public string Description { get; set; }
    public string Fingerprint { get; set; }
    public long Size { get; set; }
    public int AssignedDevices { get; set; }
    public int AssignedGroups { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsEditable { get; set; } = true;
}
