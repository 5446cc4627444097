/*
 * One audit entry: who acted (name, role and optional user id), from which address, and the
 * domain, severity and action type of the event, with free-text details.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Net;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Models;

public class AuditLog : IEntity
{
    public AuditLog()
    {
        Id = Guid.NewGuid();
        CreationTime = DateTime.UtcNow;
    }
    public Guid Id { get; set; }
    public DateTime CreationTime { get; set; }

    public string Details { get; set; }
    public string UserName { get; set; }
    public UserRole Role { get; set; }

    public long? HostAddress { get; set; }

    public AuditLogDomain AuditLogDomain { get; set; }

    public AuditLogSeverity AuditLogSeverity { get; set; }

    public AuditLogActionType AuditLogActionType { get; set; }

    public Guid? UserId { get; set; }

    [NotMapped]
    public string HostAddressIpAddress
    {
        get => HostAddress is not null ? new IPAddress(HostAddress.Value).ReverseIp() : string.Empty;
        set => HostAddress =
        BitConverter.ToUInt32(IPAddress.Parse(value).GetAddressBytes().Reverse().ToArray(), 0);
    }
}
