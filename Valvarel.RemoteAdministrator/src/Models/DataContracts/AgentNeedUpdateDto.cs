using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// A device row of the agent lists and reports: name, address, platform, group and the
    /// database version of its newest agent.
    /// </summary>
    public class AgentNeedUpdateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HostAddressIpAddress { get; set; }
        public string PlatformName { get; set; }
        public string DeviceGroup { get; set; }
        public DateTime LastSeenTime { get; set; }
        public string DatabaseVersion { get; set; }
    }

    public class AgentNeedUpdateDtoProfile : Profile
    {
        public AgentNeedUpdateDtoProfile()
        {
            CreateMap<Device, AgentNeedUpdateDto>()
                .ForMember(x => x.HostAddressIpAddress, opt => opt.MapFrom(o => o.OldHostAddress))
                .ForMember(x => x.DeviceGroup, opt => opt.MapFrom(o => o.Group.Name))
                .ForMember(x => x.DatabaseVersion, opt => opt.MapFrom(o => o.Agents.OrderByDescending(a => a.CreationTime).Select(a => a.AntivirusDatabaseVersion).FirstOrDefault()));
        }
    }
}
