/*
 * Chart styles for reports; GeneralUsage takes the implicit value 5.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum GraphicalReportType
    {
        Undefined = 0,
        Line = 1,
        Bar = 2,
        Pie = 3,
        Doughnut = 4,
    GeneralUsage
}
}
