using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Flat row for the server list; the creator's display name is read off the navigation property
    /// by the profile below.
    /// </summary>
    public class ValvarelServerDataTableDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public ValvarelServerType Type { get; set; }
        public string? Host { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public string? UserName { get; set; }
        public string? CreatedUserName { get; set; }
        public string? Password { get; set; }
        public bool UseSsl { get; set; }
        public DatabaseAuthenticationType AuthenticationType { get; set; }
        public DatabaseType DatabaseType { get; set; } = DatabaseType.SqlServer;
        public string? DatabaseServerName { get; set; }
        public string? DatabaseName { get; set; }
        public bool IsSelected { get; set; }
    }

    public class ValvarelServerDataTableDtoProfile : Profile
    {
        /// <summary>
        /// A server with no CreatedByUser maps CreatedUserName to an empty string rather than null,
        /// so the column always has text. Password is ignored, so it is never filled
        /// from the entity.
        /// </summary>
        public ValvarelServerDataTableDtoProfile()
        {
            CreateMap<ValvarelServer, ValvarelServerDataTableDto>()
                .ForMember(x => x.CreatedUserName, prop => prop.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name : string.Empty))
                .ForMember(x => x.Password, prop => prop.Ignore());
        }
    }
}
