/*
 * Registers a one-way AutoMapper map from WindowsUpdate to WindowsUpdateDto that matches
 * properties by name. No reverse map is configured here.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;

public class WindowsUpdateDtoProfile : Profile
{
    public WindowsUpdateDtoProfile()
    {
        CreateMap<WindowsUpdate, WindowsUpdateDto>();
    }
}
