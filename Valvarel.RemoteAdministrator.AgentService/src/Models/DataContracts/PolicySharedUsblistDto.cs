/*
 * Carries the shared USB list as a list of serial number entries, each wrapping one string passed
 * to its constructor.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class ListUsbSerialNumber
    {
        public ListUsbSerialNumber(string serialNumber)
        {
            SerialNumber = serialNumber;
        }
        public string SerialNumber { get; set; }
    }
    public class PolicySharedUsblistDto
    {
        /// <summary>
        /// Starts empty, so an instance with no entries still has a usable collection.
        /// </summary>
        public System.Collections.Generic.List<ListUsbSerialNumber> UsbSerialNumbers { get; set; } = new System.Collections.Generic.List<ListUsbSerialNumber>();
    }
}
