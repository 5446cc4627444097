/*
 * Configures how AutoMapper turns a Device into a DeviceDto. It derives the protection, update,
 * notification and lock flags from the device's agents and takes address and platform from
 * differently named fields. Members not listed here map by matching name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceDtoProfile : Profile
    {
        public DeviceDtoProfile()
        {
            // IsProtected is false for a device with no agents, but IsNotificated is true then,
            // since All over an empty set holds. IsSsnLockEnable takes the first Android antivirus
            // agent's value and falls back to false when there is no such agent or its value is
            // null.
            CreateMap<Device, DeviceDto>().
                ForMember(x => x.IsSsnLockEnable, prop => prop.MapFrom(x => x.Agents.Where(w => w.Type == AgentType.AndroidAntivirus).Select(s => s.IsSsnLockEnable).FirstOrDefault() ?? false)).
                ForMember(x => x.IsProtected, prop => prop.MapFrom(x => x.Agents.Any() && x.Agents.All(a => a.State == AgentState.Running))).
                ForMember(x => x.IsUpdateNeeded, prop => prop.MapFrom(x => x.Agents.Any(a => a.State == AgentState.UpdateNeeded))).
                ForMember(x => x.IsNotificated, prop => prop.MapFrom(x => x.Agents.All(a => a.NotificationState))).
                ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress)).
                ForMember(x => x.AgentType, prop => prop.MapFrom(o => o.Agents.GetAgentType())).
                ForMember(x => x.Platform, prop => prop.MapFrom(o => o.PlatformType)).
                ForMember(x => x.AppVersion, prop => prop.MapFrom(o => o.Agents.GetAgentAppVersion()));
        }
    }
}
