using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// How a report is delivered: by mail, saved to a file, or both. Stored in the columns of the
/// report criteria that owns it.
/// </summary>
[Owned]
public class ReportDeliveryType
{
    public bool Email { get; set; }

    public bool SaveToFile { get; set; }
}
