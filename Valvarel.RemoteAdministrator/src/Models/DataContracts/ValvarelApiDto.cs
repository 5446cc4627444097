/*
 * Defines the request and response shapes of the remote administration API, together with the
 * AutoMapper profiles that convert between them and the domain and service types. Each Api* class
 * is a flat DTO, and the Profile subclass beside it registers its maps in the constructor. Members
 * with matching names copy by convention, while ForMember lines handle renamed sources, computed
 * values and conditional copies. User, admin, group, firewall rule, installer and setting requests
 * map inward; agents, devices, tasks, logs and shared lists are built outward from models; groups
 * and firewall rules map both ways. ApiGeneralReturn wraps any result set with a total count and a
 * has-next flag.
 */
using System.ComponentModel.DataAnnotations;
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;
/// <summary>
/// Acts purely as a container, so each DTO and profile is reached as a nested type; it holds no
/// state or members of its own.
/// </summary>
public class ValvarelApiDto
{
    /// <summary>
    /// Envelope for list responses. Results is typed as object, so one wrapper can carry any
    /// element type the caller has already fetched.
    /// </summary>
    public class ApiGeneralReturn
    {

        public long? TotalCount { get; set; }
        public bool HasNext { get; set; }
        public object Results { get; set; }

        /// <summary>
        /// taken is compared against totalCount, and HasNext is true only when the total is larger.
        /// </summary>
        public ApiGeneralReturn(long? totalCount, long taken, object results)
        {
            TotalCount = totalCount;
            // This uses lifted nullable arithmetic: a null TotalCount gives a null remainder, and
            // null > 0 is false, so an unknown total reports no next page. For example, total 45
            // and taken 20 give 25, so HasNext is true; total 20 and taken 20 give 0, so HasNext
            // is false.
            long? remainder = TotalCount - taken;
            HasNext = remainder > 0;
            Results = results;
        }
    }
    /// <summary>
    /// Full agent view returned by the API; apart from HostAddress, members are filled by name from
    /// Agent in ApiAgentProfile.
    /// </summary>
    public class ApiAgent
    {
        public Guid Id { get; set; }
        public Guid DeviceId { get; set; }
        public AgentType Type { get; set; }
        public AgentState State { get; set; }
        public bool IsWebProtectionEnabled { get; set; }
        public bool IsPersonalFirewallActive { get; set; }
        public bool IsEmailProtectionEnabled { get; set; }
        public bool NotificationState { get; set; }
        public bool IsExternalDriveManagementAllowed { get; set; }
        public bool IsSystemTrayDisabled { get; set; }
        public DateTime LastSeenTime { get; set; }
        public string HostAddress { get; set; }
        public bool? IsSsnLockEnable { get; set; }
        public string AntivirusEngineVersion { get; set; }
        public string AntivirusDatabaseVersion { get; set; }
        public string GbsDatabaseVersion { get; set; }
        public string PesDatabaseVersion { get; set; }
        public string UasDatabaseVersion { get; set; }
        public bool IsUpdateSyncInProgress { get; set; }
        public RiskLevel RiskLevel { get; set; }
        public bool IsRealtimeProtectionEnabled { get; set; }
    };

    public class ApiAgentProfile : Profile
    {

        public ApiAgentProfile()
        {
            // The model keeps the address under HostAddressIpAddress, so the DTO's HostAddress
            // needs an explicit source; without it, name matching would not fill that member.
            CreateMap<Agent, ApiAgent>()
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress));
        }
    }

    /// <summary>
    /// Reduced agent shape, also used as the element type of ApiDevice.Agents.
    /// </summary>
    public class ApiAgentDto
    {
        public Guid Id { get; set; }
        public Guid DeviceId { get; set; }
        public AgentType Type { get; set; }
        public AgentState State { get; set; }
        public string HostAddress { get; set; }
    };

    public class ApiAgentDtoProfile : Profile
    {
        public ApiAgentDtoProfile()
        {
            // Uses the same HostAddress redirection as ApiAgentProfile, applied to the reduced
            // shape.
            CreateMap<Agent, ApiAgentDto>()
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress));
        }
    }

    public class ApiDeviceDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HostAddress { get; set; }
        public DateTime LastSeenTime { get; set; }
        public Guid? GroupId { get; set; }
    };

    public class ApiDeviceDtoProfile : Profile
    {
        public ApiDeviceDtoProfile()
        {
            CreateMap<Device, ApiDeviceDto>()
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress));
        }
    }

    /// <summary>
    /// Device detail shape; it adds GroupName and an agent list to the fields of ApiDeviceDto.
    /// </summary>
    public class ApiDevice
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HostAddress { get; set; }
        public DateTime LastSeenTime { get; set; }
        public Guid? GroupId { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// A new instance starts with an empty list rather than null.
        /// </summary>
        public ICollection<ApiAgentDto> Agents { get; set; } = new List<ApiAgentDto>();
    };

    public class ApiDeviceProfile : Profile
    {
        public ApiDeviceProfile()
        {
            // When the device has no Group, GroupName becomes an empty string instead of Name
            // being read through a null reference; HostAddress is redirected as in the agent maps.
            CreateMap<Device, ApiDevice>()
                .ForMember(x => x.HostAddress, prop => prop.MapFrom(o => o.HostAddressIpAddress))
                .ForMember(x => x.GroupName, prop => prop.MapFrom(o => o.Group == null ? String.Empty : o.Group.Name));
        }
    }

    /// <summary>
    /// Incoming payload for creating a user; the [Required] members are checked by DataAnnotations
    /// validation.
    /// </summary>
    public class ApiUser
    {
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        [Required]
        public string Password { get; set; }
        [Required]
        public string Culture { get; set; }
        [Required]
        public bool IsLoginEnable { get; set; }
        public List<Guid> PermittedGroupIds { get; set; }
    };

    public class ApiUsersProfile : Profile
    {
        public ApiUsersProfile()
        {
            // Culture is reduced to two values by an exact, case-sensitive comparison: "en" stays
            // "en", while "EN", "de", an empty string or null all become "tr". ApiUser carries no
            // page selection, so SumOfPageId is always set to PageId.Full.
            CreateMap<ApiUser, User>()
                .ForMember(x => x.Culture, prop => prop.MapFrom(o => o.Culture == "en" ? "en" : "tr"))
                .ForMember(x => x.SumOfPageId, prop => prop.MapFrom(o => PageId.Full));
        }
    }

    /// <summary>
    /// Incoming admin payload; unlike ApiUser, it has no login flag and no permitted group list.
    /// </summary>
    public class ApiAdmin
    {
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        [Required]
        public string Password { get; set; }
        [Required]
        public string Culture { get; set; }
    };

    public class ApiAdminProfile : Profile
    {
        public ApiAdminProfile()
        {
            // Applies the same culture reduction and PageId.Full assignment as ApiUsersProfile.
            CreateMap<ApiAdmin, User>()
                .ForMember(x => x.Culture, prop => prop.MapFrom(o => o.Culture == "en" ? "en" : "tr"))
                .ForMember(x => x.SumOfPageId, prop => prop.MapFrom(o => PageId.Full));
        }
    }

    /// <summary>
    /// Outgoing user shape; its flags and login time are nullable, whereas ApiUserResponseDto uses
    /// non-nullable ones.
    /// </summary>
    public class ApiUserDto
    {
        [Required]
        public string Name { get; set; }
        [Required]
        public string Culture { get; set; }
        [Required]
        public string Password { get; set; }
        public bool? IsLoginEnable { get; set; }
        public bool? IsRegisterDeviceEnable { get; set; }
        public DateTime? LastLoginTime { get; set; }
    };
    public class ApiUsersDtoProfile : Profile
    {
        public ApiUsersDtoProfile()
        {
            // Password is forced to an empty string, so the stored User password is not copied
            // into this outgoing object even though the DTO has a member of that name.
            CreateMap<User, ApiUserDto>()
                .ForMember(x => x.Password, prop => prop.MapFrom(o => String.Empty));
        }
    }

    public class ApiDeleteUserDto
    {
        [Required]
        public Guid Id { get; set; }
        public bool IsAllDelete { get; set; }
        public List<PageId> Pages { get; set; }
    };

    public class ApiUserResponseDto
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsLoginEnable { get; set; }
        public bool IsRegisterDeviceEnable { get; set; }
        public DateTime LastLoginTime { get; set; }
    };

    public class ApiUserResponseDtoProfile : Profile
    {
        public ApiUserResponseDtoProfile()
        {
            // Convention-only map: every member copies by name, so a renamed User property would
            // no longer fill its matching field.
            CreateMap<User, ApiUserResponseDto>();
        }
    }

    public class ApiClientTask
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public AgentTaskType TaskType { get; set; }
    }

    public class ApiClientTaskProfile : Profile
    {
        public ApiClientTaskProfile()
        {
            // AgentTask names its kind Type while the DTO calls it TaskType, so that member is
            // mapped explicitly; Id and CreationTime copy by name.
            CreateMap<AgentTask, ApiClientTask>()
                 .ForMember(x => x.TaskType, prop => prop.MapFrom(o => o.Type));
        }
    }

    public class ApiClientSubTask
    {
        public Guid Id { get; set; }
        public DateTime CreationTime { get; set; }
        public AgentTaskType TaskType { get; set; }
        public AgentTaskState State { get; set; }
        public DateTime QueuedTime { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime FinishTime { get; set; }
        public DateTime CancelledTime { get; set; }
        public Guid AgentId { get; set; }
    };

    public class ApiClientSubTaskProfile : Profile
    {
        public ApiClientSubTaskProfile()
        {
            // Applies the same Type-to-TaskType rename for subtasks; State, AgentId and the
            // timestamps copy by name.
            CreateMap<AgentSubtask, ApiClientSubTask>()
                .ForMember(x => x.TaskType, prop => prop.MapFrom(o => o.Type));
        }
    }

    /// <summary>
    /// Offers several optional ways to name targets: single group, device, agent or quarantine ids,
    /// plus the SelectedDevices and SelectedGroups lists. Those lists start empty, so they can be
    /// enumerated without null checks when a request omits them.
    /// </summary>
    public class ApiClientTaskSubmissionDto
    {
        public Guid? GroupId { get; set; }
        public Guid? DeviceId { get; set; }
        public Guid? AgentId { get; set; }
        public Guid? QuarantineId { get; set; }
        [Required]
        public AgentTaskType Type { get; set; }
        public Parameters Parameters { get; set; }
        public bool IsOptionChecked { get; set; } 
        public List<Guid> SelectedDevices { get; set; } = new List<Guid>();
        public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// Extra task arguments; all three members are nullable and may be absent.
    /// </summary>
    public class Parameters
    {
        public List<string>? Filepaths { get; set; }
        public string? DefaultPassword { get; set; }
        public string? DotnetVersion { get; set; }
    }

    public class ApiServerTask
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ServerTaskType Type { get; set; }
        public ServerTaskStatus Status { get; set; }
    }

    public class ApiServerTasksProfile : Profile
    {
        public ApiServerTasksProfile()
        {
            // Convention-only map; Id, Name, Type and Status copy by name.
            CreateMap<ServerTask, ApiServerTask>();
        }
    }

    public class ApiScheduledTask
    {
        public Guid Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public AgentTaskState State { get; set; }
    }

    public class ApiScheduledTasksProfile : Profile
    {
        public ApiScheduledTasksProfile()
        {
            CreateMap<ScheduledTask, ApiScheduledTask>();
        }
    }

    public class ApiGroupDto
    {
        [Required]
        public string Name { get; set; }
        public string? Description { get; set; }
        public Guid? ParentId { get; set; }
        [Required]
        public GroupType Type { get; set; }
        public string? IpFrom { get; set; }
        public string? IpTo { get; set; }
    }

    public class ApiGroupDtoProfile : Profile
    {
        /// <summary>
        /// In the inbound map, the Condition on Description skips the assignment when the request
        /// sends none, so mapping onto an existing Group leaves its description as it was. IpFrom
        /// and IpTo are passed to IPHelper even when null. Outbound, a null stored bound stays null
        /// without IpFromIpAddress or IpToIpAddress being read.
        /// </summary>
        public ApiGroupDtoProfile()
        {
            // Stored range bounds go back out as dotted strings, as they arrive.
            CreateMap<Group, ApiGroupDto>()
                .ForMember(x => x.IpFrom, prop => prop.MapFrom(o => o.IpFrom == null ? null : o.IpFromIpAddress))
                .ForMember(x => x.IpTo, prop => prop.MapFrom(o => o.IpTo == null ? null : o.IpToIpAddress));

            // Range bounds arrive as dotted strings and are stored in the integer form produced by
            // IPHelper.
            CreateMap<ApiGroupDto, Group>()
                .ForMember(x => x.IpFrom, prop => prop.MapFrom(o => IPHelper.GetIntFromIpAddress(o.IpFrom)))
                .ForMember(x => x.IpTo, prop => prop.MapFrom(o => IPHelper.GetIntFromIpAddress(o.IpTo)))
                .ForMember(x => x.Description, prop => prop.Condition(o => o.Description != null));
        }
    }

    public class ApiGroupMiniDto
    {
        [Required]
        public string Name { get; set; }
        public string? Description { get; set; }
        public Guid? ParentId { get; set; }
    }

    public class ApiGroupMiniDtoProfile : Profile
    {
        public ApiGroupMiniDtoProfile()
        {
            // The outbound map copies Name, Description and ParentId by name.
            CreateMap<Group, ApiGroupMiniDto>();

            // A group sent without a description keeps the model's empty one.
            CreateMap<ApiGroupMiniDto, Group>()
                .ForMember(x => x.Description, prop => prop.Condition(o => o.Description != null));
        }
    }
    public class ApiCreateInstallerDto
    {
        public string? Host { get; set; }
        [Required]
        public AgentType Edition { get; set; }
        [Required]
        public Language Language { get; set; }
        public Guid GroupId { get; set; }
        [Required]
        public bool is32Bit { get; set; }
        [Required]
        public ApiOperatingSystem ApiOperatingSystem { get; set; }
    }

    public class ApiCreateInstallerDtoProfile : Profile
    {
        public ApiCreateInstallerDtoProfile()
        {
            // Convention map: the service-side CreateInstallerDto receives the members whose names
            // match.
            CreateMap<ApiCreateInstallerDto, CreateInstallerDto>();
        }
    }

    public class ApiInstallerDto
    {
        public AgentType AgentType { get; set; }
        public Language Language { get; set; }
        public DeviceArchitecture Architecture { get; set; }
        public ValvarelOperatingSystemFlag ValvarelOperatingSystem { get; set; }
    }

    public class ApiInstallerDtoProfile : Profile
    {
        public ApiInstallerDtoProfile()
        {
            // Convention-only map from the stored Installer record.
            CreateMap<Installer, ApiInstallerDto>();
        }
    }

    public class ApiSettingEntryUpdateDto
    {
        public string? Value { get; set; }
        public string? OldValue { get; set; }
    }

    public class ApiSettingEntryUpdateDtoProfile : Profile
    {
        public ApiSettingEntryUpdateDtoProfile()
        {
            // Carries both the new and the previous setting value across unchanged, by name.
            CreateMap<ApiSettingEntryUpdateDto, SettingEntryUpdateDto>();
        }
    }

    public class CustomScanPath
    {
        public List<string>? FilePaths { get; set; }
    }

    public class ApiThreats
    {
        public Guid Id { get; set; }
        public Guid DeviceId { get; set; }
        public Guid AgentId { get; set; }
        public Guid ThreatId { get; set; }
        public string ThreatName { get; set; }
        public DateTime DetectedAt { get; set; }
    }

    public class ApiThreatsProfile : Profile
    {
        public ApiThreatsProfile()
        {
            // DeviceId is read through the entry's Agent rather than from the entry itself. File
            // and URL scan entries both map into this one shape, so results from either source
            // share a single response type.
            CreateMap<FileScanLogEntry, ApiThreats>()
                .ForMember(x => x.DeviceId, prop => prop.MapFrom(o => o.Agent.DeviceId)); ;
            CreateMap<UrlScanLogEntry, ApiThreats>()
                .ForMember(x => x.DeviceId, prop => prop.MapFrom(o => o.Agent.DeviceId));
        }
    }

    public class ApiSharedUrl
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class ApiSharedUrlProfile : Profile
    {
        public ApiSharedUrlProfile()
        {
            // Shared URLs can come from whitelist entries or from IoC list items. IoCListItem also
            // maps to ApiSharedFile and to both process shapes, so the requested destination type
            // decides which of its members are read.
            CreateMap<UrlWhitelistEntry, ApiSharedUrl>();
            CreateMap<IoCListItem, ApiSharedUrl>();
        }
    }

    public class ApiSharedFile
    {
        public Guid Id { get; set; }
        public string Fingerprint { get; set; }
        public long Size { get; set; }
        public string Description { get; set; }
    }

    public class ApiSharedFileProfile : Profile
    {
        public ApiSharedFileProfile()
        {
            // File whitelist entries and IoC items map by name onto Id, Fingerprint, Size and
            // Description.
            CreateMap<FileWhitelistEntry, ApiSharedFile>();
            CreateMap<IoCListItem, ApiSharedFile>();
        }
    }

    public class ApiSharedWindowsProcess
    {
        public Guid Id { get; set; }
        public string Process { get; set; }
        public string Description { get; set; }
    }

    public class ApiSharedWindowsProcessProfile : Profile
    {
        public ApiSharedWindowsProcessProfile()
        {
            CreateMap<IoCListItem, ApiSharedWindowsProcess>();
        }
    }

    public class ApiSharedLinuxProcess
    {
        public Guid Id { get; set; }
        public string Process { get; set; }
        public string Description { get; set; }
    }

    public class ApiSharedLinuxProcessProfile : Profile
    {
        public ApiSharedLinuxProcessProfile()
        {
            CreateMap<IoCListItem, ApiSharedLinuxProcess>();
        }
    }

    public class ApiScanLogs
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public ScanTypeEnum ScanType { get; set; }
        public int ScannedObjectsCount { get; set; }
        public int InfectedObjectsCount { get; set; }
    }

    public class ApiScanLogsProfile : Profile
    {
        public ApiScanLogsProfile()
        {
            // Convention-only map; scan type, dates and object counts copy by name from ScanLog.
            CreateMap<ScanLog, ApiScanLogs>();
        }
    }

    /// <summary>
    /// Summary rule shape for listings; ApiPFRuleDto carries the full editable rule.
    /// </summary>
    public class ApiPFRuleResponseDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public PFRuleActionType PFRuleActionType { get; set; }
    }

    public class ApiPFRuleResponseDtoProfile : Profile
    {
        public ApiPFRuleResponseDtoProfile()
        {
            CreateMap<PFRule, ApiPFRuleResponseDto>();
        }
    }

    public class ApiPFRuleDto
    {
        [Required]
        public string Name { get; set; }
        [Required]
        public bool IsActive { get; set; }
        [Required]
        public PFRuleActionType PFRuleActionType { get; set; }
        [Required]
        public PFRuleDirectionType PFRuleDirectionType { get; set; }
        [Required]
        public PFRuleProtocolType PFRuleProtocolType { get; set; }
        public List<int> LocalPorts { get; set; }
        public List<int> RemotePorts { get; set; }
        public String LocalAddresses { get; set; }
        public String RemoteAddresses { get; set; }
        public String TypesAndCodes { get; set; }
        public string ApplicationName { get; set; }
        [Required]
        public int Ordinal { get; set; }
        public List<Guid> SelectedDevices { get; set; } = new List<Guid>();
        public List<Guid> SelectedGroups { get; set; } = new List<Guid>();
    }

    public class ApiPFRuleDtoProfile : Profile
    {
        public ApiPFRuleDtoProfile()
        {
            // Device and group targets are read from the rule's DevicePFRuleEntries and
            // GroupPFRuleEntries, taking each entry's DeviceId or GroupId; when a collection has
            // no entries, the source value is null.
            CreateMap<PFRule, ApiPFRuleDto>()
                .ForMember(d => d.SelectedDevices, o => o.MapFrom(s => s.DevicePFRuleEntries.Any() ? s.DevicePFRuleEntries.Select(x => x.DeviceId) : null))
                .ForMember(d => d.SelectedGroups, o => o.MapFrom(s => s.GroupPFRuleEntries.Any() ? s.GroupPFRuleEntries.Select(x => x.GroupId) : null));

            // Port lists are stored as one comma-separated string: LocalPorts [80, 443] becomes
            // "80,443", a single port 8080 becomes "8080", and an empty list becomes an empty
            // string. The remaining members copy by name wherever PFRule has a match.
            CreateMap<ApiPFRuleDto, PFRule>()
                .ForMember(d => d.LocalPorts, o => o.MapFrom(s => String.Join(",", s.LocalPorts)))
                .ForMember(d => d.RemotePorts, o => o.MapFrom(s => String.Join(",", s.RemotePorts)));
        }
    }

    /// <summary>
    /// The numbers are fixed explicitly, so stored or transmitted values keep their meaning if
    /// members are reordered; an unset field takes Undefined.
    /// </summary>
    public enum ApiOperatingSystem : int
    {
        Undefined = 0,
        Windows7 = 1,
        Windows10 = 2
    }

    public class QuarantineActionDto
    {
        public Guid? UniqueId { get; set; }
        public ScanAction SuggestedAction { get; set; }
        public string Location { get; set; }
    }
}
