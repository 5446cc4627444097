/*
 * Registers an AutoMapper map from IoCListItem to the mini process DTO, which fills only members
 * with matching names.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class LinuxProcesslistEntryMiniProfile : Profile
{
	public LinuxProcesslistEntryMiniProfile()
	{
		CreateMap<IoCListItem, LinuxProcesslistEntryMiniDto>();
	}
}
