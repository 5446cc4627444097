/*
 * Tracked scheduled task with an active flag, last run time, name, AgentTaskState and properties.
 * It targets devices and groups through ScheduledDevice and ScheduledGroup rows.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class ScheduledTask : ITrackableEntity
    {
        public ICollection<ScheduledDevice> ScheduledDevices { get; set; } = new List<ScheduledDevice>();

        public ICollection<ScheduledGroup> ScheduledGroups { get; set; } = new List<ScheduledGroup>();

        /// <summary>
        /// The constructor replaces the lists already made by the property initialisers with fresh
        /// empty ones and adds the properties list, so all three collections start empty and
        /// non-null.
        /// </summary>
        public ScheduledTask()
        {
            ScheduledTaskProperties = new List<ScheduledTaskProperty>();
            ScheduledDevices = new List<ScheduledDevice>();
            ScheduledGroups = new List<ScheduledGroup>();
        }

        public DateTime CreationTime { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public virtual User CreatedByUser { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }

        public Guid Id { get; set; }

        public bool IsActive { get; set; }
        /// <summary>
        /// Non-nullable, so a task that has never run holds DateTime.MinValue unless it is set.
        /// </summary>
        public DateTime LastRunTime { get; set; }
        public string Name { get; set; }

        public AgentTaskState State { get; set; }

        public ICollection<ScheduledTaskProperty> ScheduledTaskProperties { get; set; }
    }
}
