using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// One audit entry as the audit list and the audit report show it.
    /// </summary>
    public class AuditLogDto
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public string Details { get; set; }
        public string UserName { get; set; }
        public UserRole Role { get; set; }
        public string HostAddressIpAddress { get; set; }
        public AuditLogDomain AuditLogDomain { get; set; }
        public AuditLogSeverity AuditLogSeverity { get; set; }
        public AuditLogActionType AuditLogActionType { get; set; }
        public Guid? UserId { get; set; }
    }

    public class AuditLogDtoProfile : Profile
    {
        public AuditLogDtoProfile()
        {
            CreateMap<AuditLog, AuditLogDto>();
        }
    }
}
