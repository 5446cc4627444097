/*
 * Carries a device's coordinates and the time they were recorded; it is built either by AutoMapper
 * through the nested profile or directly from a DeviceLocation through the copying constructor.
 */
using AutoMapper;
using System;


namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class DeviceLocationDto
    {
        /// <summary>
        /// DeviceId is not copied here and stays Guid.Empty unless set afterwards.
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
                CreateMap<DeviceLocation, DeviceLocationDto>();
            }
        }
    }
}
