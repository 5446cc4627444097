/*
 * Flattened view of one excluded item, with counts of assigned devices and groups and details of
 * its creator.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ExcludedItemDto
{
    public Guid Id { get; set; }
    public string Value { get; set; }
    public int AssignedDevices { get; set; }
    public int AssignedGroups { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string UserName { get; set; }
    public bool IsDisabled { get; set; }
    public bool CreatedByUserIsAdmin { get; set; }
}
