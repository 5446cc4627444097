/*
 * Carries a server task and its entries, with a profile that maps ServerTask to it and flattens
 * the creator's name.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ServerTaskDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public ServerTaskType Type { get; set; }
    public ServerTaskStatus Status { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreationTime { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty collection, so it is non-null even before any mapping.
    /// </summary>
    public ICollection<ServerTaskEntryDto> ServerTaskEntries { get; set; } = [];
    public string CreatedByUserName { get; set; }
    public string SuccessMessage { get; set; }

    public class ServerTaskDtoProfile : Profile
    {
        public ServerTaskDtoProfile()
        {
            CreateMap<ServerTask, ServerTaskDto>()
                .ForMember(d => d.CreatedByUserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty));
        }
    }
}
