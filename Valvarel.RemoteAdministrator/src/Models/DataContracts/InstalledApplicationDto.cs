/*
 * Mirrors InstalledApplication for transfer, and the profile maps both ways purely by matching
 * member names.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class InstalledApplicationDto
{
    public InstalledApplicationDto()
    {
    }
    
    public Guid Id { get; set; } 
    
    public string ProductId { get; set; }
    
    public string Name { get; set; }
    
    public string Publisher { get; set; }
    
    public string Version { get; set; }
    
    public bool IsDeleted { get; set; }
}

public class InstalledApplicationDtoProfile : Profile
{
    public InstalledApplicationDtoProfile()
    {
        CreateMap<InstalledApplication, InstalledApplicationDto>();
        // The reverse map also copies by name, so Id and IsDeleted from the DTO overwrite any
        // same-named entity members.
        CreateMap<InstalledApplicationDto, InstalledApplication>();
    }
}
