/*
 * Holds an optional device link plus application and command text. As an ITrackableEntity, the
 * context's save path stamps its times and user ids whenever it is added or modified.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    using System;

    public class CLLog : ITrackableEntity
    {
        public Guid Id { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid? DeviceId { get; set; }

        public virtual Device? Device { get; set; }

        public string? Application { get; set; }

        public string? Command { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime ModificationTime { get; set; }

        public Guid? ModifedByUserId { get; set; }
    }
}
