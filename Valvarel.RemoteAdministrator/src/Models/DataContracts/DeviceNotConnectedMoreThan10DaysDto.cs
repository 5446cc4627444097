/*
 * Holds a device's identity, platform details, last-seen time and agent-derived flags as one flat
 * record, and registers an AutoMapper map from Device to it. Members that the nested profile does
 * not configure are filled by AutoMapper's name matching. The three flags, HostAddress and Status
 * are computed from the device's agents or from other fields.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class DeviceNotConnectedMoreThan10DaysDto
{
    public Guid Id { get; set; }

    public Guid? GroupId { get; set; }

    public string Name { get; set; }

    public DateTime LastSeenTime { get; set; }

    /// <summary>
    /// Filled from the device's OldHostAddress, not from a source property named HostAddress.
    /// </summary>
    public string HostAddress { get; set; }

    public DevicePlatform Platform { get; set; }

    public string PlatformName { get; set; }

    public string PlatformVersion { get; set; }

    public DeviceArchitecture Architecture { get; set; }

    public bool IsNotificated { get; set; }

    public bool IsExternalDriveManagementAllowed { get; set; }

    public bool IsSystemTrayDisabled { get; set; }

    /// <summary>
    /// Computed by DevicesModelHelper.GetStatus from the device's whole agent collection.
    /// </summary>
    public DeviceStatus Status { get; set; }

    public class DeviceNotConnectedMoreThan10DaysDtoProfile : Profile
    {
        public DeviceNotConnectedMoreThan10DaysDtoProfile()
        {
            // Each flag uses All over the agents, so a device with no agents reports true for
            // every flag. IsExternalDriveManagementAllowed reads the agents'
            // IsExternalDriveManagementAllowed values.
            CreateMap<Device, DeviceNotConnectedMoreThan10DaysDto>()
                .ForMember(x => x.IsNotificated, prop => prop.MapFrom(x => x.Agents.All(a => a.NotificationState)))
                .ForMember(x => x.IsExternalDriveManagementAllowed, prop => prop.MapFrom(x => x.Agents.All(a => a.IsExternalDriveManagementAllowed)))
                .ForMember(x => x.IsSystemTrayDisabled, prop => prop.MapFrom(x => x.Agents.All(a => a.IsSystemTrayDisabled)))
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(o=>o.OldHostAddress))
                .ForMember(x => x.Status, prop => prop.MapFrom(x => DevicesModelHelper.GetStatus(x.Agents)));
        }
    }
}
