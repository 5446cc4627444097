/*
 * Gives the client side a reduced copy of a PFRule, mapped one way from the entity, without its
 * id, creator or device and group assignments.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class PFRuleClientDto
    {
        public bool IsActive { get; set; }
        public PFRuleAddingType PFRuleAddingType { get; set; }
        public PFRuleActionType PFRuleActionType { get; set; }
        public PFRuleDirectionType PFRuleDirectionType { get; set; }
        public PFRuleProtocolType PFRuleProtocolType { get; set; }
        public int Ordinal { get; set; }

        /// <summary>
        /// The string members default to empty rather than null for instances built directly, and
        /// values copied from a PFRule replace these defaults.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public string LocalPorts { get; set; } = string.Empty;

        public string RemotePorts { get; set; } = string.Empty;

        public string LocalAddresses { get; set; } = string.Empty;

        public string RemoteAddresses { get; set; } = string.Empty;

        public string TypesAndCodes { get; set; } = string.Empty;

        public string ApplicationName { get; set; } = string.Empty;
    }

    public class PFRuleClientDtoProfile : Profile
    {
        public PFRuleClientDtoProfile()
        {
            CreateMap<PFRule, PFRuleClientDto>();
        }
    }
}
