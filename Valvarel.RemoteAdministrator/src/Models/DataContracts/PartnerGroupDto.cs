/*
 * Exposes a Group as a partner entry with its Id, Name and ResellerType, copied by AutoMapper
 * through name matching with no custom member rules.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class PartnerGroupDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public ResellerType ResellerType { get; set; }
    }

    public class PartnerGroupDtoProfile : Profile
    {
        public PartnerGroupDtoProfile()
        {
            CreateMap<Group, PartnerGroupDto>();
        }
    }
}
