/*
 * Registers maps in both directions between UserColumnInfo and UserColumnInfoDto, pairing members
 * by matching names.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class UserColumnInfoProfile : Profile
{
    public UserColumnInfoProfile()
    {
        CreateMap<UserColumnInfo, UserColumnInfoDto>();
        CreateMap<UserColumnInfoDto, UserColumnInfo>();
    }
}
