/*
 * Holds two counters, an affected device count and a report count, for dashboard display.
 */
using weltaRel.ExceptionHandler.Models;
using System.Net.Http.Headers;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class TemporaryDashboardData
    {
        public int AffectedDeviceCount { get; set; }

        public int ReportCount { get; set; }
    }
}
