/*
 * Flattens a CsnProperty entity for display, and its AutoMapper profile fills UserName from the
 * creating user's Name instead of taking it by name matching.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class CsnPropertyDto
    {
        public Guid Id { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public string? UserName { get; set; }
        public DateTime CreationTime { get; set; }
        public string? FileName { get; set; }
        public string? SiteAddress { get; set; }
        public AnalysisItemType AnalysisType { get; set; }
    }
    public class CsnPropertyDtoProfile : Profile
    {
        public CsnPropertyDtoProfile()
        {
            // A missing CreatedByUser yields an empty UserName rather than null.
            CreateMap<CsnProperty, CsnPropertyDto>()
                .ForMember(x => x.UserName, opt => opt.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty));
        }
    }
}
