/*
 * A process entry with target device and group ids. Both lists start empty rather than null.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WindowsProcessEntryDto
{
    public Guid Id { get; set; }

    public string Description { get; set; }

    public string WindowsProcess { get; set; }

    public List<Guid> SelectedDevices { get; set; } = new List<Guid>();

    public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
}
