/*
 * Carries a device identifier's id, type and value; the AutoMapper profile fills it from a
 * DeviceIdentifier by copying each matching property by name.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using System;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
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
            CreateMap<DeviceIdentifier, DeviceIdentifierDto>();
        }
    }
}
