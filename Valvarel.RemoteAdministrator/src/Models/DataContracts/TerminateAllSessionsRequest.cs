/*
 * Carries only the Guid of the user whose sessions are targeted.
 */
using System;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class TerminateAllSessionsRequest
{
    public Guid UserId { get; set; }
}
