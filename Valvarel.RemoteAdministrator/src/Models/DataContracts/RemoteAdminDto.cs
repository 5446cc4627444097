namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using AutoMapper;

    public class RemoteAdminDto
    {
        /// <summary>
        /// Gets or sets the Remote Admin Url id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the Remote Admin name.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Remote Admin Name must be max 2000 characters.")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Remote Admin description.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Remote Admin Description must be max 2000 characters.")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the domain name of the Remote Admin server.
        /// </summary>
        [StringLength(2000, ErrorMessage = "Remote Admin Host must be max 2000 characters.")]
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the master and slave status of the Remote Admin server.
        /// </summary>
        public MasterSlaveStatus MasterSlaveStatus { get; set; }
        
        /// <summary>
        /// Gets or sets the status of the Remote Admin server.
        /// </summary>
        public ServerStatus Status { get; set; }
    }

    /// <summary>
    /// Maps both ways by matching member names, so renaming a member on either type silently drops
    /// it from the mapping.
    /// </summary>
    public class RemoteAdminDtoProfile : Profile
    {
        public RemoteAdminDtoProfile()
        {
            CreateMap<RemoteAdmin, RemoteAdminDto>();
            CreateMap<RemoteAdminDto, RemoteAdmin>();
        }
    }
}
