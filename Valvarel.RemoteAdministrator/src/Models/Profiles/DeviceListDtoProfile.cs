/*
 * Defines the AutoMapper map from a Device entity to a DeviceListDto list row. Most flags come
 * from the device's Agents collection, split into agents of type Agent and all other agents.
 * Status, connectivity, risk and version fields are handed to DevicesModelHelper and extension
 * methods that take the agents or the device.
 */
using System.Linq;
using AutoMapper;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles
{
    /// <summary>
    /// Holds no state of its own; the whole map is registered in the constructor.
    /// </summary>
    public class DeviceListDtoProfile : Profile
    {
        /// <summary>
        /// Example: a device PC1 with user User1 has two agents, one Agent and one other, both
        /// Running. The name becomes "PC1 | User1", or just "PC1" if User or its Name is null.
        /// IsAgentInstalled and IsSecurityAppInstalled are true, IsOnlyAgent is false and
        /// IsProtected is true. A null Group gives an empty DeviceGroup. HostAddress is read from
        /// OldHostAddress.
        /// </summary>
        public DeviceListDtoProfile()
        {
            // Agents of type Agent are left out of the protection, update and notification
            // flags. All() on an empty set is true, so a device with only a Agent agent, or
            // none, shows as protected, update-needed and notified. IsOnlyAgent and IsHaveLicense
            // are also true when there are no agents.
            CreateMap<Device, DeviceListDto>()
                .ForMember(x => x.Name, prop => prop.MapFrom(p => p.User != null && p.User.Name != null ? p.Name + " | " + p.User.Name : p.Name))
                .ForMember(x => x.IsProtected, prop => prop.MapFrom(o => o.Agents.Where(a => a.Type != AgentType.Agent).All(a => a.State == AgentState.Running)))
                .ForMember(x => x.IsUpdateNeeded, prop => prop.MapFrom(o => o.Agents.Where(a => a.Type != AgentType.Agent).All(a => a.State == AgentState.UpdateNeeded)))
                .ForMember(x => x.IsNotificated, prop => prop.MapFrom(o => o.Agents.Where(a => a.Type != AgentType.Agent).All(a => a.NotificationState == true)))
                .ForMember(x => x.Status, prop => prop.MapFrom(o => DevicesModelHelper.GetStatus(o.Agents)))
                .ForMember(x => x.IsAgentInstalled, prop => prop.MapFrom(o => o.Agents.Any(a => a.Type == AgentType.Agent)))
                .ForMember(x => x.IsOnlyAgent, prop => prop.MapFrom(o => o.Agents.All(a => a.Type == AgentType.Agent)))
                .ForMember(x => x.IsSecurityAppInstalled, prop => prop.MapFrom(o => o.Agents.Any(a => a.Type != AgentType.Agent)))
                .ForMember(x => x.Platform, prop => prop.MapFrom(o => o.PlatformType))
                .ForMember(x => x.DeviceGroup, prop => prop.MapFrom(o => o.Group != null ? o.Group.Name : string.Empty))
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.OldHostAddress))
                .ForMember(x => x.ConnectivityStatus, prop => prop.MapFrom(o => o.GetConnectivityStatus()))
                .ForMember(x => x.DeviceRiskStatus, prop => prop.MapFrom(o => o.Agents.GetDeviceRiskStatus(o)))
                .ForMember(x => x.DeviceRiskValue, prop => prop.MapFrom(o => o.Agents.GetDeviceRiskValue(o)))
                .ForMember(x => x.AppVersion, prop => prop.MapFrom(o => o.Agents.GetAgentAppVersion()))
                .ForMember(x => x.DatabaseVersion, prop => prop.MapFrom(o => o.Agents.GetAgentDatabaseVersion()))
                .ForMember(x => x.IsHaveLicense, prop => prop.MapFrom(o => o.Agents.All(a => a.IsHaveLicense)))
                ;
        }
    }
}
