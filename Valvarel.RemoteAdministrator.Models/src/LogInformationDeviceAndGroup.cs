/*
 * Holds chosen device and group ids. Both lists start empty rather than null and may hold null
 * entries.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class LogInformationDeviceAndGroup
    {
        public List<Guid?> SelectedDevices { get; set; } = [];

        public List<Guid?> SelectedGroups { get; set; } = [];

        public LogInformationDeviceAndGroup()
        {
        }
    }
}
