/*
 * Turns a Policy entity into the shape sent to clients, either through the constructor or through
 * the nested AutoMapper profile. The constructor copies the entity's own fields, wraps each policy
 * property in a PolicyPropertyDto and takes the creator's name. The profile also fills the
 * assignment counts, the assigned group ids and the IsAssignToUserEnabled flag from related
 * collections.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using AutoMapper;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a required policy structure for client
    /// </summary>
    public class PolicyDto
    {
        public PolicyDto()
        {
        }

        public PolicyDto(Policy source)
        {
            this.Id = source.Id;
            this.CreationTime = source.CreationTime;
            this.ModificationTime = source.ModificationTime;
            this.Name = source.Name;
            this.ProductId = source.ProductId;
            this.ProductVersion = source.ProductVersion;
            // Select is deferred, so the PolicyPropertyDto objects are built anew on each
            // enumeration and read PolicyProperties as they are at that moment.
            this.Properties = source.PolicyProperties.Select(x => new PolicyPropertyDto(x));
            this.CreatedByUserId = source.CreatedByUserId;
            // A policy with no loaded creator gets an empty name rather than null.
            this.UserName = source.CreatedByUser != null ? source.CreatedByUser.Name : string.Empty;
        }

        /// <summary>
        /// Gets or sets the unique id in database
        /// </summary>
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// Gets or sets name for the policy
        /// </summary>
        public string Name { get; set; }

        public Guid ProductId { get; set; }

        public string ProductVersion { get; set; }

        public IEnumerable<PolicyPropertyDto> Properties { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Only the profile fills this; the constructor leaves it false and leaves the three counts
        /// below at zero.
        /// </summary>
        public bool IsAssignToUserEnabled { get; set; }

        public int AssignedDevices { get; set; }

        public int AssignedGroups { get; set; }

        public int AssignedUsers { get; set; }
        /// <summary>
        /// The constructor leaves this null; the profile fills it from GroupPolicies.
        /// </summary>
        public List<Guid> AssignedGroupIds { get; set; }
    
        public string Version {get; set;}   

        public class PolicyDtoProfile : Profile
        {
            public PolicyDtoProfile()
            {

                // The flag comes from the policy property named IsAssignToUserEnabled. If that
                // property is absent, the flag is false. A Value of "True" or "false" parses in
                // any case, but any other text makes bool.Parse throw, so the whole mapping fails.
                CreateMap<Policy, PolicyDto>()
                  .ForMember(x => x.Properties, opt => opt.MapFrom(p => p.PolicyProperties.Select(x => new PolicyPropertyDto(x))))
                  .ForMember(x => x.UserName, opt => opt.MapFrom(p => p.CreatedByUser != null ? p.CreatedByUser.Name : string.Empty))
                  .ForMember(x => x.AssignedDevices, opt => opt.MapFrom(p => p.DevicePolicies.Count()))
                  .ForMember(x => x.AssignedGroupIds, opt => opt.MapFrom(p => p.GroupPolicies.Select(x => x.GroupId)))
                  .ForMember(x => x.AssignedGroups, opt => opt.MapFrom(p => p.GroupPolicies.Count()))
                  .ForMember(x => x.AssignedUsers, opt => opt.MapFrom(p => p.UserPolicies.Count()))
                  .ForMember(x => x.IsAssignToUserEnabled, opt => opt.MapFrom(p => p.PolicyProperties.FirstOrDefault(x => x.Name == "IsAssignToUserEnabled") != null ? bool.Parse(p.PolicyProperties.FirstOrDefault(x => x.Name == "IsAssignToUserEnabled").Value) : false));;
            }
        }





    }








}
