/*
 * Wraps one policy GUID for a request or response body.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class GroupPolicyDto
    {
        public Guid PolicyId { get; set; }

    }
}
