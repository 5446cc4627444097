/*
 * Describes one rule (ports, addresses, protocol, direction, action and order), with an AutoMapper
 * profile copying PFRule entities into it.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using AutoMapper;
    using Valvarel.RemoteAdministrator.Models;

    public class PFRuleClientDto
    {
        public bool IsActive { get; set; }

        /// <summary>
        /// Each string property starts as string.Empty, so a new object has no null strings; ports
        /// and addresses stay raw strings that are not parsed here.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public PFRuleAddingType PFRuleAddingType { get; set; }

        public PFRuleActionType PFRuleActionType { get; set; }

        public PFRuleDirectionType PFRuleDirectionType { get; set; }

        public PFRuleProtocolType PFRuleProtocolType { get; set; }

        public string LocalPorts { get; set; } = string.Empty;

        public string RemotePorts { get; set; } = string.Empty;

        public string LocalAddresses { get; set; } = string.Empty;

        public string RemoteAddresses { get; set; } = string.Empty;

        public string TypesAndCodes { get; set; } = string.Empty;

        public string ApplicationName { get; set; } = string.Empty;

        public int Ordinal { get; set; }
    }

    public class PFRuleClientDtoProfile : Profile
    {
        public PFRuleClientDtoProfile()
        {
            // Maps entity to DTO only, matching properties by name.
            this.CreateMap<PFRule, PFRuleClientDto>();
        }
    }
}
