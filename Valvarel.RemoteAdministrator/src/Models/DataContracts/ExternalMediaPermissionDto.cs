/*
 * Flattens an external media permission request, including its agent and admin messages, and
 * registers an AutoMapper map from ExternalMediaPermission. Two members are drawn from related
 * objects instead of matching by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
    public class ExternalMediaPermissionDto
{
    public Guid Id { get; set; }

    public DateTime CreationTime { get; set; }

    public string ActiveUser { get; set; }

    public string Admin { get; set; }

    public string ComputerName { get; set; }

    public string IpAddress { get; set; }

    public DateTime AddedDate { get; set; }

    public string DriveSerialNumber { get; set; }

    public string DriveName { get; set; }

    public string Vendor { get; set; }

    public string Model { get; set; }

    public ExternalMediaControlType ControlType { get; set; }

    public DateTime RemovedDate { get; set; }

    public MediaStatusType Status { get; set; }

    public string AgentMessage { get; set; }

    public string AdminMessage { get; set; }
}

public class ExternalMediaPermissionDtoProfile : Profile
{
    public ExternalMediaPermissionDtoProfile()
    {
        // Admin takes the name of the record's User and ComputerName takes the Device's name; each
        // carries a value only when that relation is populated before mapping.
        CreateMap<ExternalMediaPermission, ExternalMediaPermissionDto>().ForMember(x => x.ComputerName, prop => prop.MapFrom(x => x.Device.Name)).ForMember(x => x.Admin, prop => prop.MapFrom(o => o.User.Name));
    }
}
