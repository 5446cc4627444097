/*
 * Names one user and one connection id, and validation limits the connection id to 2000
 * characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class TerminateSessionRequest
{
    public Guid UserId { get; set; }

    [StringLength(2000, ErrorMessage = "ConnectionId must be max 2000 characters.")]
    public string ConnectionId { get; set; }
}
