/*
 * Carries one log record with its creation time, an optional source device, and application and
 * command text.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CLLogDto
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? DeviceId { get; set; }
        public string? Application { get; set; }
        public string? Command { get; set; }
    }
}
