/*
 * Carries a location reading, filled either by the copy constructor or by the nested AutoMapper
 * profile.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;
    using AutoMapper;
    using Valvarel.RemoteAdministrator.Models;

    public class DeviceLocationDto
    {
        /// <summary>
        /// Copies time and coordinates only; DeviceId is not set here and keeps Guid.Empty.
        /// </summary>
        public DeviceLocationDto(DeviceLocation x)
        {
            CreationTime = x.CreationTime;
            Latitude = x.Latitude;
            Longitude = x.Longitude;
        }

        public DeviceLocationDto()
        {
        }

        public Guid DeviceId { get; set; }

        public double Longitude { get; set; }

        public double Latitude { get; set; }

        public DateTime CreationTime { get; set; }

        public class DeviceLocationDtoProfile : Profile
        {
            public DeviceLocationDtoProfile()
            {
                // Matches properties by name, from entity to DTO only.
                CreateMap<DeviceLocation, DeviceLocationDto>();
            }
        }
    }
}
