/*
 * Carries one policy log entry's id, name, creation time, and creator id and name.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using System;

    public class PolicyLogResponseDto
    {
        public Guid Id { get; set; }

        public string UserName { get; set; }

        public string Name { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
