/*
 * Tracked rule definition with action, direction, adding-type and protocol enums. It also holds
 * port, address, type-and-code and application filters as strings, and links to devices and groups
 * through DevicePFRuleEntry and GroupPFRuleEntry rows.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class PFRule : ITrackableEntity
    {
        /// <summary>
        /// Both entry collections start as empty lists, so links can be added without a null check.
        /// </summary>
        public virtual ICollection<DevicePFRuleEntry> DevicePFRuleEntries { get; set; } = new List<DevicePFRuleEntry>();

        public virtual ICollection<GroupPFRuleEntry> GroupPFRuleEntries { get; set; } = new List<GroupPFRuleEntry>();

        public PFRule()
        {
            // Only Id is assigned, so CreationTime and ModificationTime stay at their defaults
            // until set.
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public PFRuleAddingType PFRuleAddingType { get; set; }

        public PFRuleActionType PFRuleActionType { get; set; }

        public PFRuleDirectionType PFRuleDirectionType { get; set; }

        public PFRuleProtocolType PFRuleProtocolType { get; set; }

        /// <summary>
        /// The port and address fields are free-form strings; nothing in this class parses or
        /// validates them.
        /// </summary>
        public string LocalPorts { get; set; }

        public string RemotePorts { get; set; }

        public string LocalAddresses { get; set; }

        public string RemoteAddresses { get; set; }

        public string TypesAndCodes { get; set; }

        public string ApplicationName { get; set; }

        /// <summary>
        /// A plain int; nothing here enforces uniqueness or an order among rules.
        /// </summary>
        public int Ordinal { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public bool IsDisabled { get; set; }
    }
}
