/*
 * Carries a report template to and from the ReportTemplate entity, with an AutoMapper profile that
 * maps in both directions. On the way out the creator's name is flattened into CreatedByUserName.
 * On the way in, members are matched by name.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ReportTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public ReportTypeFlag SumOfReportTypeId { get; set; }

    public DateTime CreationTime { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string CreatedByUserName { get; set; }

    public string ReportColumnsInfo { get; set; }

    #region Auto Mapper

    public class ReportTemplateDtoProfile : Profile
    {
        public ReportTemplateDtoProfile()
        {
            CreateMap<ReportTemplate, ReportTemplateDto>()
                .ForMember(d => d.CreatedByUserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty));
            CreateMap<ReportTemplateDto, ReportTemplate>();
        }
    }

    #endregion
}
