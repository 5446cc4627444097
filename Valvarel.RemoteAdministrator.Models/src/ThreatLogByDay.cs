/*
 * Holds lists of creation dates, affected device counts and report counts; all three start null.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models {
    public class ThreatLogByDay {
        public List<DateTime> CreationDateTime { get; set; }
        public List<int> AffectedDeviceCount { get; set; }
        public List<int> ReportCount { get; set; }
    }
}
