/*
 * Pairs one report type with a server task status.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CustomReport
    {
        public ReportType ReportType { get; set; }
        public ServerTaskStatus Status { get; set; }
    }
}
