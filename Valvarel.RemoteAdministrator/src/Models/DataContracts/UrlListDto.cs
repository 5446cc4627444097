/*
 * Lists a URL whitelist entry for display. UrlListDtoProfile copies matching members from
 * UrlWhitelistEntry, takes the owner's name from User, and reduces the device and group
 * collections to their counts.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UrlListDto
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public int AssignedDevices { get; set; }
        public int AssignedGroups { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// Starts true, and the profile configures no value for it.
        /// </summary>
        public bool IsEditable { get; set; } = true;
    }

    public class UrlListDtoProfile : Profile
    {
        public UrlListDtoProfile()
        {
            // UserName falls back to an empty string when the entry has no user. The two counts
            // come from ListedDevices.Count and ListedGroups.Count, so an entry with three listed
            // devices maps to AssignedDevices 3.
            CreateMap<UrlWhitelistEntry, UrlListDto>()
                .ForMember(x => x.UserName, prop => prop.MapFrom(x => x.User != null ? x.User.Name : string.Empty))
                .ForMember(x => x.AssignedDevices, prop => prop.MapFrom(x => x.ListedDevices.Count))
                .ForMember(x => x.AssignedGroups, prop => prop.MapFrom(x => x.ListedGroups.Count));
        }
    }
}
