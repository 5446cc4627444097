/*
 * Defines a typed device identifier value and an AutoMapper profile that copies DeviceIdentifier
 * entities into it.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using AutoMapper;
    using Valvarel.RemoteAdministrator.Models;

    public class DeviceIdentifierDto
    {
        public Guid Id { get; set; }

        public DeviceIdentifierType Type { get; set; }

        public string Value { get; set; }
    }

    public class DeviceIdentifierDtoProfile : Profile
    {
        public DeviceIdentifierDtoProfile()
        {
            // Maps one direction only, matching properties by name.
            this.CreateMap<DeviceIdentifier, DeviceIdentifierDto>();
        }
    }
}
