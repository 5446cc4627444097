/*
 * Bundles a policy's device, group and user assignments with its policy and setting entries and
 * three switches. Every list starts empty, so none is null on a new instance.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class PolicyManagement
    {
        public bool IsFirst { get; set; }
        public bool IsOutOfOfficeEnabled { get; set; }
        public bool IsAssignToUserEnabled { get; set; }

        public List<DevicePolicy> DevicePolicies { get; set; } = [];
        public List<GroupPolicy> GroupPolicies { get; set; } = [];
        public List<UserPolicy> UserPolicies { get; set; } = [];
        public List<PolicySettingEntry> PolicyEntries { get; set; } = [];
        public List<SettingEntry> SettingEntries { get; set; } = [];

        public PolicyManagement()
        {

        }
    }
}
