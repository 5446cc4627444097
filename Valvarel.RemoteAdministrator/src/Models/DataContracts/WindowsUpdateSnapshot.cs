/*
 * Holds a list of update DTOs; the list is null until it is assigned.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WindowsUpdateSnapshot
{
    public List<WindowsUpdateDto> Updates { get; set; }
}
