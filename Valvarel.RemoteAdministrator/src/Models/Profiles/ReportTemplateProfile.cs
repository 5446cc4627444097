/*
 * Registers AutoMapper maps both ways between ReportTemplate and ReportTemplateDto, with members
 * paired by name only.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.Profiles;

public class ReportTemplateProfile : Profile
{
    public ReportTemplateProfile()
    {
        CreateMap<ReportTemplate, ReportTemplateDto>();
        CreateMap<ReportTemplateDto, ReportTemplate>();
    }
}
