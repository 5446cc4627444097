/*
 * Tracked name-value pair that belongs to one Policy through the required PolicyId. Its Type is
 * kept as a string, alongside a PolicyPropertyState.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class PolicyProperty : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Stored as text whatever Type says; any parsing is left to readers.
        /// </summary>
        public string Value { get; set; }

        public PolicyPropertyState State { get; set; }

        public Guid PolicyId { get; set; }

        public virtual Policy Policy { get; set; }

        public virtual User CreatedByUser { get; set; }
    }
}
