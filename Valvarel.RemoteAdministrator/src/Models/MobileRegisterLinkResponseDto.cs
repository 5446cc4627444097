/*
 * Response shape for a mobile registration link: its id, name, link text, creator's user name,
 * assigned group id and name, and expiration time.
 */
using System;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Models
{
    public class MobileRegisterLinkResponseDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Link { get; set; }

        public Guid AssignedGroupId { get; set; }
        public string AssignedGroupName { get; set; }

        public DateTime ExpirationTime { get; set; }
    }
}
