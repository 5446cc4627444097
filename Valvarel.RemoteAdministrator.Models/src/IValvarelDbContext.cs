/*
 * Abstraction over the application's Entity Framework Core database context. It exposes one DbSet
 * per entity type, the DatabaseFacade, typed setting access, saving and batch updates. Code
 * written against this interface can use the context without referencing its concrete class. As in
 * EF Core, changes made through a DbSet reach the database only when a SaveChanges overload runs.
 * The interface extends IDisposable, so whoever creates the context must dispose it after use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Models;

public interface IValvarelDbContext :
    IDisposable
{
    DbSet<Group> Groups { get; set; }

    DbSet<Agent> Agents { get; set; }

    DbSet<AgentTask> AgentTasks { get; set; }

    DbSet<AgentSubtask> AgentSubtasks { get; set; }

    DbSet<Device> Devices { get; set; }

    DbSet<DeviceIdentifier> DeviceIdentifiers { get; set; }

    DbSet<NetworkAdapter> NetworkAdapters { get; set; }

    DbSet<FileWhitelistEntry> FileWhitelist { get; set; }

    DbSet<Threat> Threats { get; set; }

    DbSet<FileScanLogEntry> FileScanLogEntries { get; set; }

    /// <summary>
    /// The property name and the entity type differ here: UsbEntries holds MediaWhitelistEntry
    /// rows, and UsbBlacklistEntries below holds MediaBlacklistEntry rows. Queries must use these
    /// property names.
    /// </summary>
    DbSet<MediaWhitelistEntry> UsbEntries { get; set; }

    DbSet<MediaBlacklistEntry> UsbBlacklistEntries { get; set; }

    DbSet<User> Users { get; set; }

    DbSet<Setting> Settings { get; set; }

    DbSet<ClusterNode> ClusterNodes { get; set; }

    DbSet<PolicyProperty> PolicyProperties { get; set; }

    DbSet<Policy> Policies { get; set; }

    DbSet<PolicyVersion> PolicyVersions { get; set; }

    DbSet<GroupPolicy> GroupPolicies { get; set; }

    DbSet<DevicePolicy> DevicePolicies { get; set; }

    DbSet<Update> Updates { get; set; }

    DbSet<ScheduledTask> ScheduledTasks { get; set; }

    DbSet<ScheduledDevice> ScheduledDevices { get; set; }

    DbSet<ScheduledGroup> ScheduledGroups { get; set; }

    DbSet<ScheduledTaskProperty> ScheduledTaskProperties { get; set; }

    DbSet<UrlScanLogEntry> UrlScanLogEntries { get; set; }

    DbSet<StorageDisk> StorageDisks { get; set; }

    DbSet<InstalledApplication> InstalledApplications { get; set; }

    DbSet<ValvarelServer> ValvarelServers { get; set; }

    DbSet<ScanLog> ScanLogs { get; set; }

    DbSet<ServerTask> ServerTasks { get; set; }

    DbSet<ServerTaskEntry> ServerTaskEntries { get; set; }

    DbSet<UserToken> UserTokens { get; set; }

    DbSet<ResetDatabase> ResetDatabases { get; set; }

    DbSet<Attachment> Attachments { get; set; }

    DbSet<Installer> Installers { get; set; }

    DbSet<Deployment> Deployments { get; set; }

    DbSet<WindowsUpdate> WindowsUpdates { get; set; }

    DbSet<DeviceLocation> DeviceLocations { get; set; }

    DbSet<CsnProperty> CsnProperties { get; set; }

    DbSet<ApiAccessToken> ApiAccessTokens { get; set; }

    DbSet<PermittedGroup> PermittedGroups { get; set; }

    DbSet<Certificate> Certificates { get; set; }

    DbSet<UserSession> UserSessions { get; set; }

    DbSet<ExceptionLog> ExceptionLogs { get; set; }

    DbSet<UrlWhitelistEntry> UrlWhitelist { get; set; }

    DbSet<GroupBlackAndWhiteEntry> GroupBlackAndWhitelist { get; set; }

    DbSet<DeviceBlackAndWhiteEntry> DeviceBlackAndWhitelist { get; set; }

    DbSet<ExcludePathAndExtension> ExcludePathAndExtensions { get; set; }

    DbSet<DeviceExcludedItemEntry> DeviceExcludedItemList { get; set; }

    DbSet<GroupExcludedItemEntry> GroupExcludedItemList { get; set; }

    DbSet<NotificationSetting> NotificationSettings { get; set; }

    DbSet<UserNotification> UserNotifications { get; set; }

    DbSet<Notification> Notifications { get; set; }

    DbSet<WhiteListDatum> WhiteListData { get; set; }

    DbSet<AuditLog> AuditLogs { get; set; }

    DbSet<PFRule> PFRules { get; set; }

    DbSet<DevicePFRuleEntry> DevicePFRuleEntries { get; set; }

    DbSet<GroupPFRuleEntry> GroupPFRuleEntries { get; set; }

    DbSet<UserColumnInfo> UserColumnInfos { get; set; }

    DbSet<ReportTemplate> ReportTemplates { get; set; }

    DbSet<BlockedIpAddress> BlockedIpAddresses { get; set; }

    DbSet<CLLog> CLLogs { get; set; }

    DbSet<FileIntegrity> FileIntegrities { get; set; }

    DbSet<RemoteAdmin> RemoteAdmins { get; set; }

    DbSet<InternetActivityLog> InternetActivityLogs { get; set; }

    DbSet<MediaActivityLog> MediaActivityLogs { get; set; }

    DbSet<License> Licenses { get; set; }
    DbSet<ExternalMediaLog> ExternalMediaLogs { get; set;}

    DbSet<MimeTypes> MimeTypes { get; set; }

    DbSet<MediaTypes> MediaTypes { get; set; }

    DbSet<PermittedUsers> PermittedUsers { get; set; }

    DbSet<MobileRegisterLink> MobileRegisterLinks { get; set; }

    DbSet<SettingsForPartnerUser> SettingsForPartnerUser { get; set; }

    /// <summary>
    /// EF Core's facade for database-level work on this context, such as transactions, migrations
    /// and raw SQL.
    /// </summary>
    DatabaseFacade Database { get; }

    /// <summary>
    /// Reads the setting stored under key as type T; the async form below does the same without
    /// blocking the caller.
    /// </summary>
    T GetSettingValue<T>(string key);

    Task<T> GetSettingValueAsync<T>(string key);

    /// <summary>
    /// Writes value under key, pairing with GetSettingValue; the async form below is the
    /// non-blocking version.
    /// </summary>
    void SetSettingValue<T>(string key, T value);

    Task SetSettingValueAsync<T>(string key, T value);

    /// <summary>
    /// Commits tracked changes from all DbSets in one call and returns the number of affected
    /// entries, as EF Core's SaveChanges does.
    /// </summary>
    int SaveChanges();

    Task<int> SaveChangesAsync();

    /// <summary>
    /// The token lets a caller cancel the save while it is running.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a partial object, a column name and a column value, and returns an int. The column is
    /// named by a string, so renaming a property is not caught at compile time.
    /// </summary>
    int BatchUpdate<TEntity>(object partialEntity, string predicateColumnName, object predicateColumnValue);

    Task<int> BatchUpdateAsync<TEntity>(object partialEntity, string predicateColumnName, object predicateColumnValue);
}
