/*
 * Identifies an external media device by serial number, vendor and model, with a control type and
 * a CheckToContinue flag.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using Valvarel.RemoteAdministrator.Models;

    public class MediaBlacklistEntryClientDto
    {
        public ExternalMediaControlType ControlType { get; set; }

        public string SerialNumber { get; set; }

        public string Vendor { get; set; }

        public string Model { get; set; }

        public bool CheckToContinue { get; set; }
    }
}
