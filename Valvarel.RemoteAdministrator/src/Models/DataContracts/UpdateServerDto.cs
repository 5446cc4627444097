using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Name and host of an update server.
    /// </summary>
    public class UpdateServerDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
    }

    public class UpdateServerDtoProfile : Profile
    {
        public UpdateServerDtoProfile()
        {
            // Maps by matching member names only, so Id, Name and Host must exist on
            // ValvarelServer.
            CreateMap<ValvarelServer, UpdateServerDto>();
        }
    }
}
