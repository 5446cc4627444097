using System;
using System.Collections.Generic;
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

/// <summary>
/// Batch of external media events as an agent sends it (Entries), or one removable-media event as
/// shown in the console's logs (the other members).
/// </summary>
public class ExternalMediaLogDto
{
    public ICollection<ExternalMediaEntryDto> Entries { get; set; }

    public Guid Id { get; set; }

    public Guid LogId { get; set; }

    public DateTime CreationTime { get; set; }

    public string ActiveUser { get; set; }

    public Guid DeviceId { get; set; }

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
}

public class ExternalMediaLogDtoProfile : Profile
{
    public ExternalMediaLogDtoProfile()
    {
        // ComputerName comes from the related Device, so Device has to be loaded when the mapping
        // runs; the other members match by name.
        CreateMap<ExternalMediaLog, ExternalMediaLogDto>().ForMember(x => x.ComputerName, prop => prop.MapFrom(o => o.Device.Name));
    }
}
