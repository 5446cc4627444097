using System;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>A device on which no agent is installed, as the agentNotInstalled list shows it.</summary>
    public class AgentNotInstalledDto
    {
        public Guid Id { get; set; }
        public string DeviceName { get; set; }
        public string HostAddressIpAddress { get; set; }
        public string DeviceGroup { get; set; }
        public DateTime LastSeenTime { get; set; }
    }

    public class AgentNotInstalledDtoProfile : Profile
    {
        public AgentNotInstalledDtoProfile()
        {
            CreateMap<Device, AgentNotInstalledDto>()
                .ForMember(x => x.DeviceName, opt => opt.MapFrom(o => o.Name))
                .ForMember(x => x.HostAddressIpAddress, opt => opt.MapFrom(o => o.OldHostAddress))
                .ForMember(x => x.DeviceGroup, opt => opt.MapFrom(o => o.Group.Name));
        }
    }
}
