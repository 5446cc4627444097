/*
 * Summarizes a PFRule for a list view: its creator's name and how many devices and groups it is
 * assigned to, mapped one way from the entity.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class PFRuleResponseDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public PFRuleActionType PFRuleActionType { get; set; }

        public int Ordinal { get; set; }

        public int AssignedDevices { get; set; }

        public int AssignedGroups { get; set; }

        public bool IsDisabled { get; set; }

        public string UserName { get; set; }

        public Guid? CreatedByUserId { get; set; }
    }

    public class PFRuleResponseDtoProfile : Profile
    {
        public PFRuleResponseDtoProfile()
        {
            // UserName is empty when CreatedByUser is null, and the counts are the sizes of the
            // entry collections, so three device entries and no group entries give 3 and 0.
            CreateMap<PFRule, PFRuleResponseDto>()
                .ForMember(x => x.UserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty))
                .ForMember(x => x.IsDisabled, prop => prop.MapFrom(o => o.IsDisabled))
                .ForMember(x => x.AssignedDevices, prop => prop.MapFrom(x => x.DevicePFRuleEntries.Count))
                .ForMember(x => x.AssignedGroups, prop => prop.MapFrom(x => x.GroupPFRuleEntries.Count));
        }
    }
}
