/*
 * Pairs a database version number with optional attachment and update ids, both null until set.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System;

    public class MobileUpdateDatabase
    {
        public MobileUpdateDatabase()
        {
        }

        public long DatabaseVersion { get; set; }
        public Guid? AttachmentId { get; set; }
        public Guid? UpdateId { get; set; }
    }
}
