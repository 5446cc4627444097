/*
 * Holds a list of USB serial numbers, each wrapped in ListUsbSerialNumber; the list starts empty,
 * and each wrapper needs its serial number to be built.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System.Collections.Generic;

    public class ListUsbSerialNumber
    {
        public ListUsbSerialNumber(string serialNumber)
        {
            this.SerialNumber = serialNumber;
        }

        public string SerialNumber { get; set; }
    }

    public class PolicySharedUsblistDto
    {
        public List<ListUsbSerialNumber> UsbSerialNumbers { get; set; } = new List<ListUsbSerialNumber>();
    }
}
