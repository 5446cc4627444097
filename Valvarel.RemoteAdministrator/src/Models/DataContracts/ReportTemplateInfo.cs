/*
 * Holds a template's Name, Description and SumOfReportTypeId, with the last one as a plain long.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ReportTemplateInfo
{
    public string Name { get; set; }
    public string Description { get; set; }
    public long SumOfReportTypeId { get; set; }
}
