/*
 * Report column identifiers with explicit consecutive values 1–37 and 0 Undefined. Because every
 * number is written out, a member inserted mid-list needs a new number, and the next free one is
 * 38. HostAddressIpAddress (10) and HostAddress (21) are separate members with separate numbers.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ReportColumnName
{
    Undefined = 0,
    Name = 1,
    FirstSeenTime = 2,
    LastSeenTime = 3,
    AffectedDeviceCount = 4,
    ReportCount = 5,
    DetectedAt = 6,
    ThreatName = 7,
    DeviceName = 8,
    Location = 9,
    HostAddressIpAddress = 10,
    PlatformName = 11,
    DatabaseVersion = 12,
    Type = 13,
    AntivirusEngineVersion = 14,
    State = 15,
    CreationTime = 16,
    Status = 17,
    Count = 18,
    Version = 19,
    Publisher = 20,
    HostAddress = 21,
    AgentType = 22,
    ThreatCount = 23,
    DeviceGroup = 24,
    AuditLogDomain = 25,
    AuditLogSeverity = 26,
    AuditLogActionType = 27,
    Details = 28,
    Username = 29,
    RoleName = 30,
    AppName = 31,
    Upload = 32,
    Download = 33,
    Action = 34,
    DeactivatedTime = 35,
    LastLoginTime = 36,
    ModificationTime = 37 
}
