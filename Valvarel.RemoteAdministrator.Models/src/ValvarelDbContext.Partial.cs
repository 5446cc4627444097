/*
 * EF Core context for the administrator database. It exposes DbSets for its entity types, reads
 * and writes key/value rows in Settings with type conversion, and stamps trackable entities on
 * every save. Both SaveChanges paths call AddTimestamps first. AddTimestamps resolves the current
 * user through the optional HTTP context accessor and writes creation and modification times and
 * user ids. Setting writes only change tracked rows, so they take effect at a later SaveChanges.
 * OnModelCreating adds two composite unique indexes on the scan log tables.
 */
using Valvarel.RemoteAdministrator.Models.Extensions;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;



namespace Valvarel.RemoteAdministrator.Models
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;

    public class ValvarelDbContext : DbContext, IValvarelDbContext
    {
        /// <summary>
        /// Null when no accessor is supplied; AddTimestamps then falls back to "Anonymous" and null
        /// user ids.
        /// </summary>
        private readonly IHttpContextAccessor? _httpContextAccessor;

        /// <summary>
        /// The accessor parameter defaults to null, so the context can be built from options alone.
        /// The five-minute command timeout applies to every query and save made through this
        /// instance.
        /// </summary>
        public ValvarelDbContext(DbContextOptions<ValvarelDbContext> options, IHttpContextAccessor httpContextAccessor = null) : base(options)
        {
            _httpContextAccessor = httpContextAccessor;
            Database.SetCommandTimeout(TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Each DbSet property below exposes an entity type to LINQ queries and, by EF convention,
        /// gives its table name unless the model configures another.
        /// </summary>
        public DbSet<Group> Groups { get; set; }

        public DbSet<Agent> Agents { get; set; }

        public DbSet<AgentTask> AgentTasks { get; set; }

        public DbSet<AgentSubtask> AgentSubtasks { get; set; }

        public DbSet<Device> Devices { get; set; }

        public DbSet<DeviceIdentifier> DeviceIdentifiers { get; set; }

        public DbSet<NetworkAdapter> NetworkAdapters { get; set; }

        public DbSet<FileWhitelistEntry> FileWhitelist { get; set; }

        public DbSet<Threat> Threats { get; set; }

        public DbSet<FileScanLogEntry> FileScanLogEntries { get; set; }

        public DbSet<MediaWhitelistEntry> UsbEntries { get; set; }

        public DbSet<MediaBlacklistEntry> UsbBlacklistEntries { get; set; }

        public DbSet<User> Users { get; set; }

        public DbSet<Setting> Settings { get; set; }

        public DbSet<ClusterNode> ClusterNodes { get; set; }

        public DbSet<PolicyProperty> PolicyProperties { get; set; }

        public DbSet<Policy> Policies { get; set; }

        public DbSet<PolicyVersion> PolicyVersions { get; set; }

        public DbSet<GroupPolicy> GroupPolicies { get; set; }

        public DbSet<DevicePolicy> DevicePolicies { get; set; }

        public DbSet<UserPolicy> UserPolicies { get; set; }

        public DbSet<Update> Updates { get; set; }

        public DbSet<ScheduledTask> ScheduledTasks { get; set; }

        public DbSet<ScheduledDevice> ScheduledDevices { get; set; }

        public DbSet<ScheduledGroup> ScheduledGroups { get; set; }

        public DbSet<ScheduledTaskProperty> ScheduledTaskProperties { get; set; }

        public DbSet<UrlScanLogEntry> UrlScanLogEntries { get; set; }

        public DbSet<StorageDisk> StorageDisks { get; set; }

        public DbSet<InstalledApplication> InstalledApplications { get; set; }

        public DbSet<ValvarelServer> ValvarelServers { get; set; }

        public DbSet<ScanLog> ScanLogs { get; set; }

        public DbSet<ServerTask> ServerTasks { get; set; }

        public DbSet<ServerTaskEntry> ServerTaskEntries { get; set; }

        public DbSet<UserToken> UserTokens { get; set; }

        public DbSet<ResetDatabase> ResetDatabases { get; set; }

        public DbSet<Attachment> Attachments { get; set; }

        public DbSet<Installer> Installers { get; set; }

        public DbSet<Deployment> Deployments { get; set; }

        public DbSet<WindowsUpdate> WindowsUpdates { get; set; }

        public DbSet<DeviceLocation> DeviceLocations { get; set; }

        public DbSet<CsnProperty> CsnProperties { get; set; }

        public DbSet<ApiAccessToken> ApiAccessTokens { get; set; }

        public DbSet<PermittedGroup> PermittedGroups { get; set; }

        public DbSet<Certificate> Certificates { get; set; }

        public DbSet<UserSession> UserSessions { get; set; }
        
        public DbSet<ExceptionLog> ExceptionLogs { get; set; }

        public DbSet<UrlWhitelistEntry> UrlWhitelist { get; set; }

        public DbSet<GroupBlackAndWhiteEntry> GroupBlackAndWhitelist { get; set; }

        public DbSet<DeviceBlackAndWhiteEntry> DeviceBlackAndWhitelist { get; set; }

        public DbSet<ExcludePathAndExtension> ExcludePathAndExtensions { get; set; }

        public DbSet<DeviceExcludedItemEntry> DeviceExcludedItemList { get; set; }

        public DbSet<GroupExcludedItemEntry> GroupExcludedItemList { get; set; }

        public DbSet<NotificationSetting> NotificationSettings { get; set; }

        public DbSet<UserNotification> UserNotifications { get; set; }

        public DbSet<Models.Notification> Notifications { get; set; }

        public DbSet<WhiteListDatum> WhiteListData { get; set; }

        public DbSet<AuditLog> AuditLogs { get; set; }

        public DbSet<PFRule> PFRules { get; set; }

        public DbSet<DevicePFRuleEntry> DevicePFRuleEntries { get; set; }

        public DbSet<GroupPFRuleEntry> GroupPFRuleEntries { get; set; }

        public DbSet<UserColumnInfo> UserColumnInfos { get; set; }

        public DbSet<ReportTemplate> ReportTemplates { get; set; }

        public DbSet<BlockedIpAddress> BlockedIpAddresses { get; set; }
        
        public DbSet<CLLog> CLLogs { get; set; }

        public DbSet<FileIntegrity> FileIntegrities { get; set; }

        public DbSet<RemoteAdmin> RemoteAdmins { get; set; }

        public DbSet<InternetActivityLog> InternetActivityLogs { get; set; }

        public DbSet<MediaActivityLog> MediaActivityLogs { get; set; }
        
        public DbSet<License> Licenses { get; set; }

        public DbSet<ExternalMediaLog> ExternalMediaLogs { get; set; }

        public DbSet<MimeTypes> MimeTypes { get; set; }

        public DbSet<MediaTypes> MediaTypes { get; set; }

        public DbSet<PermittedUsers> PermittedUsers { get; set; }

        public DbSet<LocalUserDevice> LocalUserDevices { get; set; }
        public DbSet<MobileRegisterLink> MobileRegisterLinks { get; set; }
        
        public DbSet<SettingsForPartnerUser> SettingsForPartnerUser { get; set; }

        public DbSet<IoCListItem> IoCList { get; set; }

        public DbSet<LogSettingsDeviceAndGroup> LogSettingsDeviceAndGroup { get; set; }

        public DbSet<ExternalMediaPermission> ExternalMediaPermissions { get; set; }

        public DbSet<IoCLog> IoCLogs { get; set; }

        public DbSet<DeviceUser> DeviceUsers { get; set; }
        public DbSet<FirewallLog> FirewallLogs { get; set; }

        public DbSet<GroupingAttribute> GroupingAttributes { get; set; }

        public DbSet<GroupToThreat> GroupToThreats { get; set; }

        public DbSet<ReportCriteria> ReportCriterias { get; set; }

        public DbSet<ScheduledTaskReport> ScheduledTaskReports { get; set; }

        /// <summary>
        /// A non-empty value comes back as stored, converted to T from its text, so a stored "5"
        /// read as int gives 5; a null or empty value yields default(T).
        /// </summary>
        private T ConvertSettingValue<T>(string? value)
        {
            if (!string.IsNullOrEmpty(value))
                return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value)!;

            return default!;
        }

        /// <summary>
        /// Runs a database query for the first Setting with this key and converts its text with
        /// ConvertSettingValue. A missing key and a stored null both return default(T), so
        /// GetSettingValue&lt;int&gt;("x") is 0 when "x" is absent. A stored "abc" read as int
        /// makes the converter throw.
        /// </summary>
        public T GetSettingValue<T>(string key)
        {
            var pair = Settings.FirstOrDefault(x => x.Key == key);
            return ConvertSettingValue<T>(pair?.Value);
        }

        /// <summary>
        /// Same lookup and conversion as GetSettingValue, but the query is awaited; conversion
        /// errors surface when the task is awaited.
        /// </summary>
        public async Task<T> GetSettingValueAsync<T>(string key)
        {
            var pair = await Settings.FirstOrDefaultAsync(x => x.Key == key);
            return ConvertSettingValue<T>(pair?.Value);
        }

        /// <summary>
        /// On first use, creates the Setting row with a new Guid and only adds it to the context;
        /// nothing is written until SaveChanges. Save between calls that create the same new key:
        /// the lookup queries the database and does not see rows that were added but not yet saved.
        /// </summary>
        public void SetSettingValue<T>(string key, T value)
        {
            var pair = Settings.FirstOrDefault(x => x.Key == key);
            if (pair == null)
            {
                pair = new Setting { Id = Guid.NewGuid(), Key = key };
                Settings.Add(pair);
            }

            // A default value clears the row's text instead of writing it. SetSettingValue("n", 0)
            // and SetSettingValue("b", false) store null, which GetSettingValue reads back as 0 or
            // false. Other values are stored with ToString(), so 5 becomes "5".
            pair.Value = EqualityComparer<T>.Default.Equals(value, default) ? null : value.ToString();
        }

        public async Task SetSettingValueAsync<T>(string key, T value)
        {
            var pair = await Settings.FirstOrDefaultAsync(x => x.Key == key);
            if (pair == null)
            {
                pair = new Setting { Id = Guid.NewGuid(), Key = key };
                await Settings.AddAsync(pair);
            }

            pair.Value = EqualityComparer<T>.Default.Equals(value, default) ? null : value.ToString();
        }

        /// <summary>
        /// EF's parameterless SaveChanges forwards to this overload with true, so every synchronous
        /// save stamps trackable entities before writing.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            this.AddTimestamps();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        /// <summary>
        /// Parameterless async save that routes through the override below, so it also stamps
        /// entities.
        /// </summary>
        public Task<int> SaveChangesAsync()
        {
            return this.SaveChangesAsync(true);
        }

        /// <summary>
        /// Saves changes in context
        /// </summary>
        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            // Stamping runs before the base save, so the stamped values go out in the same write.
            // EF's SaveChangesAsync(CancellationToken) also reaches this override.
            this.AddTimestamps();
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        /// <summary>
        /// Covers every tracked ITrackableEntity that is Added or Modified; Deleted and Unchanged
        /// entries are left alone. The Where is deferred, so the entries are filtered when the
        /// foreach runs, after the user lookup.
        /// </summary>
        private void AddTimestamps()
        {
            var entities = this.ChangeTracker.Entries()
                .Where(x => x.Entity is ITrackableEntity
                            && (x.State == EntityState.Added || x.State == EntityState.Modified));

            // Identity.Name is preferred. "Anonymous" marks that no name was found, so a user
            // whose name is literally "Anonymous" is never matched to an id.
            var currentUsername = !string.IsNullOrEmpty(this._httpContextAccessor?.HttpContext?.User?.Identity?.Name)
                ? this._httpContextAccessor.HttpContext.User.Identity.Name
                : "Anonymous";

            // If there is no name but an HTTP context exists, the NameIdentifier claim is tried.
            // Its value is then matched against User.Name, not against a user id.
            if (currentUsername == "Anonymous" && this._httpContextAccessor is not null && this._httpContextAccessor.HttpContext is not null)
            {
                currentUsername = _httpContextAccessor.HttpContext.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "Anonymous";
            }

            Guid? currentUserId = null;

            if (currentUsername != "Anonymous")
            {
                // One Users query per save. If no user has that name, currentUserId stays null and
                // ModifedByUserId is stamped null.
                currentUserId = this.Users.FirstOrDefault(x => x.Name == currentUsername)?.Id;
            }

            // One timestamp is taken, so every entity in this save gets the same UTC time.
            var now = DateTime.UtcNow;

            foreach (var entity in entities)
            {
                var trackableEntity = (ITrackableEntity)entity.Entity;

                // Added entities always get CreationTime overwritten, even when a constructor
                // preset it. A CreatedByUserId assigned beforehand is kept.
                if (entity.State == EntityState.Added)
                {
                    trackableEntity.CreationTime = now;
                    if (trackableEntity.CreatedByUserId is null)
                    {
                        trackableEntity.CreatedByUserId = currentUserId;
                    }
                }

                // Added and modified entities both get these two fields replaced on every save,
                // with null for anonymous callers. So a newly added entity ends with
                // ModificationTime equal to CreationTime.
                trackableEntity.ModificationTime = now;
                trackableEntity.ModifedByUserId = currentUserId;
            }
        }

        /// <summary>
        /// Passes this context, the partial entity and the single column/value predicate unchanged
        /// to DbContextExtensions; the async variant below does the same.
        /// </summary>
        public int BatchUpdate<TEntity>(object partialEntity, string predicateColumnName, object predicateColumnValue)
        {
            return DbContextExtensions.BatchUpdate<TEntity>(this, partialEntity, predicateColumnName, predicateColumnValue);
        }

        public Task<int> BatchUpdateAsync<TEntity>(object partialEntity, string predicateColumnName, object predicateColumnValue)
        {
            return DbContextExtensions.BatchUpdateAsync<TEntity>(this, partialEntity, predicateColumnName, predicateColumnValue);
        }

        /// <summary>
        /// Each index orders rows by AgentId, then ThreatId, then Id. Because Id is part of the
        /// index, each entry is already unique on its own whenever Id is the key.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            builder.Entity<UrlScanLogEntry>().HasIndex(u => new { u.AgentId, u.ThreatId, u.Id }).IsUnique();
            builder.Entity<FileScanLogEntry>().HasIndex(f => new { f.AgentId, f.ThreatId, f.Id }).IsUnique();
        }
    }
}
