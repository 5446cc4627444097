/*
 * Tracked policy for a product id and version that holds its properties and its assignments to
 * groups, devices and users.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class Policy : ITrackableEntity
    {
        /// <summary>
        /// Only PolicyProperties and GroupPolicies are set up here. DevicePolicies and UserPolicies
        /// stay null on a new instance until assigned or loaded, so code touching them needs a null
        /// check.
        /// </summary>
        public Policy()
        {
            PolicyProperties = new List<PolicyProperty>();
            GroupPolicies = new List<GroupPolicy>();
        }

        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string Name { get; set; }

        public Guid ProductId { get; set; }

        public string ProductVersion { get; set; }

        public ICollection<PolicyProperty> PolicyProperties { get; set; }

        public ICollection<GroupPolicy> GroupPolicies { get; set; }

        public ICollection<DevicePolicy> DevicePolicies { get; set; }

        public ICollection<UserPolicy> UserPolicies { get; set; }

        public string Version { get; set; }
    }
}
