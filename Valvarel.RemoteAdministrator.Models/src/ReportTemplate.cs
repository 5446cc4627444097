/*
 * Tracked report template. It stores its chosen report types as one ReportTypeFlag value, its
 * column setup as a string, and links the creating User.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class ReportTemplate : ITrackableEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public ReportTypeFlag SumOfReportTypeId { get; set; }

    public DateTime CreationTime { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime ModificationTime { get; set; }

    public Guid? ModifedByUserId { get; set; }

    public string ReportColumnsInfo { get; set; }

    public virtual User CreatedByUser { get; set; }
}
