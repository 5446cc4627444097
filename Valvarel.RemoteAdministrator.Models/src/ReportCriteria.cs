using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models;

/// <summary>
/// A saved report definition of a console user: report type, group, period, file format and
/// delivery.
/// </summary>
public class ReportCriteria
{
    public Guid Id { get; set; }

    public Guid UserId { get; set; }

    public string UserName { get; set; }

    public ReportDeliveryType DeliveryType { get; set; }

    public string FileFormat { get; set; }

    public bool IsForExecutiveSummary { get; set; }

    public bool IsMultipleGroupFilter { get; set; }

    public string Name { get; set; }

    public ReportType ReportType { get; set; }

    public Guid SelectedGroupID { get; set; }

    public bool Status { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }
}
