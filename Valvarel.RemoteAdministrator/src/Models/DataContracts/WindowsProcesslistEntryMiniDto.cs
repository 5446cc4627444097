/*
 * A compact process-list view that AutoMapper fills from IoCListItem. Process is filled only if
 * IoCListItem has a member of that name.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class WindowsProcesslistEntryMiniDto
{
    public Guid Id { get; set; }

    public string Description { get; set; }

    public string Process { get; set; }
}

public class WindowsProcesslistEntryMiniProfile : Profile
{
    public WindowsProcesslistEntryMiniProfile()
    {
        CreateMap<IoCListItem, WindowsProcesslistEntryMiniDto>();
    }
}
