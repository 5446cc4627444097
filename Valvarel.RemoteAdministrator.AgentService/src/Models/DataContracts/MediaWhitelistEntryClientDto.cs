/*
 * Describes an allowed external media device and an optional permission window of days, plus start
 * and end hours and minutes.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using Valvarel.RemoteAdministrator.Models;

    public class MediaWhitelistEntryClientDto
    {
        public string SerialNumber { get; set; }

        public string Vendor { get; set; }

        public string Model { get; set; }

        public ExternalMediaControlType ControlType { get; set; }

        public bool IsAuthorizationPeriodEnable { get; set; }

        public DayId SumOfDayIds { get; set; }

        public bool IsAllDay { get; set; }

        /// <summary>
        /// Hours and minutes are plain ints with no range check here.
        /// </summary>
        public int StartHour { get; set; }

        public int StartMinute { get; set; }

        public int EndHour { get; set; }

        public int EndMinute { get; set; }

        public UsbMediaPermissionType MediaPermissionType { get; set; }
    }
}
