/*
 * Carries a PFRule for editing, together with the ids of the devices and groups it is assigned to,
 * and maps it both ways with AutoMapper. Reading builds the id lists from the entity's entry
 * collections, while writing back has no member rules and relies on name matching alone, with no
 * rule for those lists.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class PFRuleDto
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Unlike the client DTO, these strings have no default, so a new instance holds null until
        /// set, and StringLength accepts null.
        /// </summary>
        [StringLength(2000, ErrorMessage = "PF Rule Name must be max 2000 characters.")]
        public string Name { get; set; }

        public bool IsActive { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public PFRuleAddingType PFRuleAddingType { get; set; }

        public PFRuleActionType PFRuleActionType { get; set; }

        public PFRuleDirectionType PFRuleDirectionType { get; set; }

        public PFRuleProtocolType PFRuleProtocolType { get; set; }

        [StringLength(2000, ErrorMessage = "PF Rule LocalPorts must be max 2000 characters.")]
        public string LocalPorts { get; set; }

        [StringLength(2000, ErrorMessage = "PF Rule RemotePorts must be max 2000 characters.")]
        public string RemotePorts { get; set; }

        [StringLength(2000, ErrorMessage = "PF Rule LocalAddresses must be max 2000 characters.")]
        public string LocalAddresses { get; set; }

        [StringLength(2000, ErrorMessage = "PF Rule RemoteAddresses must be max 2000 characters.")]
        public string RemoteAddresses { get; set; }

        [StringLength(2000, ErrorMessage = "PF Rule TypesAndCodes must be max 2000 characters.")]
        public string TypesAndCodes { get; set; }

        [StringLength(2000, ErrorMessage = "PF Rule ApplicationName must be max 2000 characters.")]
        public string ApplicationName { get; set; }

        public int Ordinal { get; set; }

        public List<Guid> SelectedDevices { get; set; } = new List<Guid>();

        public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
    }

    public class PFRuleDtoProfile : Profile
    {
        public PFRuleDtoProfile()
        {
            // Each list is filled from the DeviceId or GroupId of the rule's entry collections, so
            // two device entries give two ids, while an empty collection yields null rather than
            // an empty sequence.
            CreateMap<PFRule, PFRuleDto>()
                .ForMember(d => d.SelectedDevices, o => o.MapFrom(s => s.DevicePFRuleEntries.Any() ? s.DevicePFRuleEntries.Select(x => x.DeviceId) : null))
                .ForMember(d => d.SelectedGroups, o => o.MapFrom(s => s.GroupPFRuleEntries.Any() ? s.GroupPFRuleEntries.Select(x => x.GroupId) : null));

            CreateMap<PFRuleDto, PFRule>();
        }
    }
}
