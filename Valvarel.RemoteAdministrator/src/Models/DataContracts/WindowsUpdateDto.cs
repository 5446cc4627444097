/*
 * A Windows update view with Id, Time, Name and Description. It has a one-way AutoMapper map from
 * WindowsUpdate, and no reverse map.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WindowsUpdateDto
{
    public WindowsUpdateDto()
    {
    }

    public Guid Id { get; set; }

    public DateTime Time { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }
}

public class WindowsUpdateDtoProfile : Profile
{
    public WindowsUpdateDtoProfile()
    {
        CreateMap<WindowsUpdate, WindowsUpdateDto>();
    }
}
