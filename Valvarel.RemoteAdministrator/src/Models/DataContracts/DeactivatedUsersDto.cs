/*
 * Turns an audit log entry into a deactivated-user row: the profile copies Id, CreationTime and
 * Details, and the read-only properties split Details on '|' to get the username, last login and
 * modification time.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeactivatedUsersDto
    {
        public Guid Id { get; set; }
        public DateTime DeactivatedTime { get; set; }
        public string? RawDetails { get; set; }
        /// <summary>
        /// Details "a|b|c" gives Username a, LastLoginTime b and ModificationTime c; a missing part
        /// comes back null, and each getter splits the string again.
        /// </summary>
        public string? Username => RawDetails?.Split('|').ElementAtOrDefault(0);
        public string? LastLoginTime => RawDetails?.Split('|').ElementAtOrDefault(1);
        public string? ModificationTime => RawDetails?.Split('|').ElementAtOrDefault(2);
    }

    public class DeactivatedUsersDtoProfile : Profile
    {
        public DeactivatedUsersDtoProfile()
        {
            CreateMap<AuditLog, DeactivatedUsersDto>()
                .ForMember(x => x.Id, prop => prop.MapFrom(o => o.Id))
                .ForMember(x => x.DeactivatedTime, prop => prop.MapFrom(o => o.CreationTime))
                .ForMember(x => x.RawDetails, prop => prop.MapFrom(o => o.Details))
                .ForMember(x => x.Username, prop => prop.Ignore())
                .ForMember(x => x.LastLoginTime, prop => prop.Ignore())
                .ForMember(x => x.ModificationTime, prop => prop.Ignore());
        }
    }
}
