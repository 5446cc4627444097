namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// A device attribute the console can group devices by: Name is the attribute path on the device,
/// DisplayType its label, Ordinal its place in the list and Status whether it is offered.
/// </summary>
public class GroupingAttribute
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string DisplayType { get; set; }

    public int Ordinal { get; set; }

    public bool Status { get; set; }
}
