/*
 * Carries a group's data between callers and the Group entity, with string members capped at 2000
 * characters by data-annotation validation. GroupDtoProfile registers AutoMapper maps in both
 * directions, and most members are copied by matching names. The IP range is the exception: DTO to
 * entity stores IPHelper.GetIntFromIpAddress results in the entity's IpFrom/IpTo, while entity to
 * DTO reads the separate IpFromIpAddress/IpToIpAddress members.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class GroupDto
    {        
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }

        /// <summary>
        /// A null Name passes StringLength, so the limit only rejects long values, never missing
        /// ones.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Group Name must be max 2000 characters.")]
        public string Name { get; set; }

        [StringLength(2000, ErrorMessage = "Group Description must be max 2000 characters.")]
        public string Description { get; set; }
        public Guid? ValvarelServerId { get; set; }

        [StringLength(2000, ErrorMessage = "Group DistinguishedName must be max 2000 characters.")]
        public string DistinguishedName { get; set; }
        public GroupType Type { get; set; }

        /// <summary>
        /// Text form of the range start; it becomes the entity value only through the conversion in
        /// the profile below.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Group IpFrom must be max 2000 characters.")]
        public string IpFrom { get; set; }

        [StringLength(2000, ErrorMessage = "Group IpTo must be max 2000 characters.")]
        public string IpTo { get; set; }

        [StringLength(2000, ErrorMessage = "Group Subnet must be max 2000 characters.")]
        public string Subnet { get; set; }

        [StringLength(2000, ErrorMessage = "Group GroupId must be max 2000 characters.")]
        public string GroupId { get; set; }

        [StringLength(2000, ErrorMessage = "Group Parameters must be max 2000 characters.")]
        public string Parameters { get; set; }

        public ICollection<Guid> PolicyIds { get; set; }

        [StringLength(2000, ErrorMessage = "Group AgentVersion must be max 2000 characters.")]
        public string AgentVersion { get; set; }

        [StringLength(2000, ErrorMessage = "Group LinuxVersion must be max 2000 characters.")]
        public string LinuxVersion { get; set; }

        public SystemComponentsType SystemComponentsType { get; set; }
        public RiskLevel RiskLevel { get; set; }
    }

    public class GroupDtoProfile : Profile
    {
        public GroupDtoProfile()
        {
            // The two maps are not mirror images: outgoing IP text comes from the *IpAddress
            // members, not from the converted values the reverse map writes.
            CreateMap<Models.Group, GroupDto>()
                .ForMember(x => x.IpTo, prop => prop.MapFrom(o => o.IpToIpAddress))
                .ForMember(x => x.IpFrom, prop => prop.MapFrom(o => o.IpFromIpAddress));

            // Every DTO-to-entity mapping runs the conversion, so IpFrom and IpTo must hold text
            // that IPHelper.GetIntFromIpAddress accepts.
            CreateMap<GroupDto, Models.Group>()
                .ForMember(x => x.IpTo, prop => prop.MapFrom(o => IPHelper.GetIntFromIpAddress(o.IpTo)))
                .ForMember(x => x.IpFrom, prop => prop.MapFrom(o => IPHelper.GetIntFromIpAddress(o.IpFrom)));
        }
    }
}
