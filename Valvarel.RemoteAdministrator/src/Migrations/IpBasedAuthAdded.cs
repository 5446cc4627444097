/*
 * Adds a nullable PermittedIpAddresses text column to the Users table, and describes the complete
 * entity model as it stands once that column exists. Up applies the change. Down reverses it by
 * dropping the column, so any values stored in it are lost on rollback. BuildTargetModel replays
 * the whole model in two passes: first each entity type with its scalar properties, key, indexes
 * and table name, then a second round of Entity calls on the same names that adds the
 * relationships and delete rules between them. EF Core compares this model with the next
 * migration's model to work out what changed.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Valvarel.RemoteAdministrator.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to ValvarelDbContext, so it is only picked up
    /// when migrations run for that context. EF Core sorts migrations by the Migration attribute's
    /// identifier to place this step in the sequence, and records that identifier in the migrations
    /// history table once the step is applied.
    /// </summary>
    [DbContext(typeof(Models.ValvarelDbContext))]
    [Migration("20200225101248_IpBasedAuthAdded")]
    public class IpBasedAuthAdded : Migration
    {
        /// <summary>
        /// The column is nullable, so existing Users rows need no default value and read NULL until
        /// something is written. A non-nullable column would need a default to fill those existing
        /// rows.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "PermittedIpAddresses",
                table: "Users",
                nullable: true);
        }

        /// <summary>
        /// Removes exactly what Up added. Whatever each user had stored in PermittedIpAddresses is
        /// discarded, and running Up again brings the column back as NULL for every row.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PermittedIpAddresses",
                table: "Users");
        }

        /// <summary>
        /// Entities are named by string rather than by CLR type, so this description stays fixed
        /// even if the entity classes change later. It only describes the model the next migration
        /// is compared against; it issues no commands to the database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // 128 is the longest identifier SQL Server accepts, and EF Core shortens names it
            // derives, such as index and foreign key names, to fit it. IdentityColumn is the
            // strategy for store-generated integer keys, which no entity here uses, since every
            // key below is a Guid.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687")
                .HasAnnotation("Relational:MaxIdentifierLength", 128)
                .HasAnnotation("SqlServer:ValueGenerationStrategy", Microsoft.EntityFrameworkCore.Metadata.SqlServerValueGenerationStrategy.IdentityColumn);

            // This first block gives Agent only its columns, key and the index behind DeviceId.
            // The required relationship to Device and its cascade rule are declared in the second
            // pass further down.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Agent", b =>
                {
                    // ValueGeneratedOnAdd means a key value is produced when a new entity is
                    // added. For Guid keys on SQL Server, EF Core creates that value on the client
                    // rather than through an identity column. The same setup recurs for each
                    // entity's Id below.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    // String properties carry no maximum length and no required setting, so on SQL
                    // Server each becomes a nullable nvarchar(max) column. This holds for every
                    // string property in the model.
                    b.Property<string>("AntivirusDatabaseVersion");

                    b.Property<string>("AntivirusEngineVersion");

                    // CreatedByUserId and ModifedByUserId are plain nullable Guids. No
                    // relationship or index is declared for them anywhere in this model, so the
                    // database does not check that they name an existing user. The same pair
                    // recurs on many entities below.
                    b.Property<Guid?>("CreatedByUserId");

                    // Non-nullable value types such as DateTime, bool and int map to NOT NULL
                    // columns, so each insert writes a value for them, which is the CLR default if
                    // the code leaves the property unset.
                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid>("DeviceId");

                    b.Property<string>("GbsDatabaseVersion");

                    b.Property<string>("HostAddress");

                    b.Property<bool>("IsEmailProtectionEnabled");

                    b.Property<bool>("IsExternalDriveManagementAllowed");

                    // The bool? type makes this Agent's only nullable flag, so the column can hold
                    // NULL as well as true and false.
                    b.Property<bool?>("IsSsnLockEnable");

                    b.Property<bool>("IsSystemTrayDisabled");

                    b.Property<bool>("IsUpdateSyncInProgress");

                    b.Property<bool>("IsWebProtectionEnabled");

                    b.Property<DateTime>("LastSeenTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<bool>("NotificationState");

                    b.Property<string>("PesDatabaseVersion");

                    // State and Type are int columns. The model records only the integer, so what
                    // each number means is defined in the entity code, not here.
                    b.Property<int>("State");

                    b.Property<int>("Type");

                    b.Property<string>("UasDatabaseVersion");

                    b.HasKey("Id");

                    // This index backs the foreign key to Devices and speeds up finding the agents
                    // of one device.
                    b.HasIndex("DeviceId");

                    b.ToTable("Agents");
                });

            // An AgentSubtask links an Agent to an AgentTask through two required keys, plus an
            // optional UserId. Each of the three foreign keys gets its own index further down in
            // this block.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.AgentSubtask", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("AgentId");

                    b.Property<string>("Arguments");

                    // The lifecycle timestamps (queued, start, finish, cancellation requested,
                    // cancelled) are all non-nullable. A subtask that has not reached a stage
                    // therefore still stores some DateTime in that column instead of NULL.
                    b.Property<DateTime>("CancellationRequestedTime");

                    b.Property<DateTime>("CancelledTime");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<DateTime>("FinishTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<int>("Progress");

                    b.Property<DateTime>("QueuedTime");

                    b.Property<DateTime>("StartTime");

                    b.Property<int>("State");

                    b.Property<Guid>("TaskId");

                    b.Property<int>("Type");

                    // UserId is nullable, and the relationship declared later gives User no
                    // collection of subtasks.
                    b.Property<Guid?>("UserId");

                    b.HasKey("Id");

                    b.HasIndex("AgentId");

                    b.HasIndex("TaskId");

                    b.HasIndex("UserId");

                    b.ToTable("AgentSubtasks");
                });

            // AgentTask has no foreign keys of its own. AgentSubtask rows point at it through
            // TaskId and are deleted along with it.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.AgentTask", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Arguments");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<int>("Type");

                    b.HasKey("Id");

                    b.ToTable("AgentTasks");
                });

            // Attachment holds no foreign key itself. ResetDatabase and Update reference it
            // through optional AttachmentId columns declared further down.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Attachment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Comment");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("FileName");

                    b.Property<bool>("IsDeleted");

                    // OldVersion and Version are long, so they map to bigint columns.
                    b.Property<long>("OldVersion");

                    b.Property<int>("UpdateType");

                    b.Property<long>("Version");

                    b.HasKey("Id");

                    b.ToTable("Attachments");
                });

            // Groups may point at a server row through the optional ValvarelServerId.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ValvarelServer", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    // AuthenticationType and Type are int columns. Port is int?, so a server row
                    // may leave it NULL.
                    b.Property<int>("AuthenticationType");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("DatabaseName");

                    b.Property<string>("DatabaseServerName");

                    b.Property<string>("Description");

                    b.Property<string>("Host");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<string>("Password");

                    b.Property<int?>("Port");

                    b.Property<int>("Type");

                    b.Property<bool>("UseSsl");

                    b.Property<string>("UserName");

                    b.HasKey("Id");

                    // Deleting a server does not cascade to its Groups, because that relationship
                    // has no OnDelete. Tracked groups get ValvarelServerId set to null, while
                    // groups not loaded in the context make the database reject the delete.
                    b.ToTable("ValvarelServers");
                });

            // ClusterNode stands alone: no relationship points to it or from it. LastSeenTime is
            // required, while the text columns may be NULL.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ClusterNode", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<string>("HostAddress");

                    b.Property<DateTime>("LastSeenTime");

                    b.Property<string>("Name");

                    b.Property<string>("Secret");

                    b.HasKey("Id");

                    b.ToTable("ClusterNodes");
                });

            // CsnProperty also has no relationships. AnalysisType, Status and WebSiteType are int
            // columns, and both CreationTime and LastChangeTime are required.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.CsnProperty", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AnalysisType");

                    b.Property<string>("ApplicationGoal");

                    b.Property<string>("ApplicationName");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Description");

                    b.Property<string>("Email");

                    b.Property<string>("FileName");

                    b.Property<DateTime>("LastChangeTime");

                    b.Property<string>("SiteAddress");

                    b.Property<string>("Source");

                    b.Property<int>("Status");

                    b.Property<string>("Symptoms");

                    b.Property<int>("WebSiteType");

                    b.HasKey("Id");

                    b.ToTable("CsnProperties");
                });

            // A Deployment may belong to a Group through the nullable GroupId. The relationship
            // declared later has no inverse collection on Group and no cascade.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Deployment", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AgentType");

                    b.Property<int>("Architecture");

                    b.Property<int>("ValvarelOperatingSystem");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("GroupId");

                    b.Property<string>("Host");

                    b.Property<int>("Language");

                    b.Property<int>("Status");

                    b.Property<string>("Version");

                    b.HasKey("Id");

                    b.HasIndex("GroupId");

                    b.ToTable("Deployments");
                });

            // Device is the hub for per-machine data. Its Agents, DeviceLocations, DevicePolicies
            // and ScheduledDevices are removed with it by cascade. DeviceIdentifiers,
            // InstalledApplications, NetworkAdapters, StorageDisks and WindowsUpdates hang off an
            // optional DeviceId with no cascade. The device itself may belong to a Group and to a
            // User, and both links are optional.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Device", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Architecture");

                    // The memory and page-file figures, including MemoryLoad, are long (bigint),
                    // so values above 2,147,483,647 fit where an int column would overflow.
                    b.Property<long>("AvailablePageFile");

                    b.Property<long>("AvailablePhysical");

                    b.Property<long>("AvailableVirtual");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Description");

                    b.Property<string>("DeviceToken");

                    b.Property<Guid?>("GroupId");

                    b.Property<string>("HostAddress");

                    b.Property<string>("Language");

                    b.Property<DateTime>("LastSeenTime");

                    b.Property<string>("Locale");

                    b.Property<string>("Manufacturer");

                    b.Property<long>("MemoryLoad");

                    b.Property<string>("Model");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<string>("PlatformName");

                    // The platform descriptors are split between int columns (product type, suite
                    // mask, type) and text columns (name, service pack, version).
                    b.Property<int>("PlatformProductType");

                    b.Property<string>("PlatformServicePack");

                    b.Property<int>("PlatformSuiteMask");

                    b.Property<int>("PlatformType");

                    b.Property<string>("PlatformVersion");

                    b.Property<string>("TimezoneName");

                    b.Property<int>("TimezoneOffset");

                    b.Property<long>("TotalPageFile");

                    b.Property<long>("TotalPhysical");

                    b.Property<long>("TotalVirtual");

                    b.Property<string>("UniqueId");

                    b.Property<Guid?>("UserId");

                    b.Property<string>("UserName");

                    b.HasKey("Id");

                    b.HasIndex("GroupId");

                    b.HasIndex("UserId");

                    b.ToTable("Devices");
                });

            // DeviceId is nullable, so an identifier row can exist without a device. Nothing in
            // the model stops the same Type and Value being recorded twice for one device.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.DeviceIdentifier", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("DeviceId");

                    b.Property<int>("Type");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.ToTable("DeviceIdentifiers");
                });

            // Unlike DeviceIdentifier and the other inventory tables, DeviceLocation has a
            // required DeviceId and cascades on delete, so a device's location history goes with
            // the device. Latitude and Longitude are double, which maps to SQL Server float.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.DeviceLocation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid>("DeviceId");

                    b.Property<double>("Latitude");

                    b.Property<double>("Longitude");

                    b.Property<DateTime>("ModificationTime");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.ToTable("DeviceLocations");
                });

            // DevicePolicy joins a Device to a Policy with its own Id key. Both foreign keys are
            // required and cascade, so the row disappears when either side is deleted. No unique
            // index covers the pair, so the same policy can be attached to one device more than
            // once.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.DevicePolicy", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid>("DeviceId");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    // Ordinal is an int with no constraint in the model. Any ordering among a
                    // device's policies comes from the code that reads this column.
                    b.Property<int>("Ordinal");

                    b.Property<Guid>("PolicyId");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.HasIndex("PolicyId");

                    b.ToTable("DevicePolicies");
                });

            // Expression maps to a table named Expression. Groups can point at one through an
            // optional ExpressionId, and Expression has no navigation back to them.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Expression", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Data");

                    b.Property<string>("Description");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Expression");
                });

            // FileBlacklistEntry maps to the FileBlacklist table and needs a UserId. The
            // relationship declared later deletes a user's entries along with the user.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.FileBlacklistEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Description");

                    b.Property<string>("Fingerprint");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Pattern");

                    // Size is long, mapped to bigint, alongside a text Fingerprint and Pattern; no
                    // index covers either text column.
                    b.Property<long>("Size");

                    b.Property<Guid>("UserId");

                    b.HasKey("Id");

                    b.HasIndex("UserId");

                    b.ToTable("FileBlacklist");
                });

            // FileScanLogEntry ties a detection to a required Agent and a required Threat, both
            // cascading. It may also belong to a ScanLog, a link that is optional and has no
            // cascade.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.FileScanLogEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Action");

                    b.Property<Guid>("AgentId");

                    b.Property<int>("Category");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<DateTime>("DetectedAt");

                    b.Property<string>("Fingerprint");

                    b.Property<string>("Location");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    // A null ScanLogId lets an entry exist without belonging to any scan log.
                    b.Property<Guid?>("ScanLogId");

                    b.Property<long>("Size");

                    b.Property<Guid>("ThreatId");

                    b.Property<Guid?>("UniqueId");

                    b.HasKey("Id");

                    b.HasIndex("ScanLogId");

                    b.HasIndex("ThreatId");

                    // This unique index starts with AgentId, so it also serves the AgentId foreign
                    // key, which is why no separate AgentId index is listed. Because Id is the
                    // primary key, each triple is distinct, so the index still allows several rows
                    // for the same agent and threat.
                    b.HasIndex("AgentId", "ThreatId", "Id")
                        .IsUnique();

                    b.ToTable("FileScanLogEntries");
                });

            // FileWhitelistEntry has the same shape as FileBlacklistEntry, mapped to the
            // FileWhitelist table, and its entries also cascade from their user.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.FileWhitelistEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Description");

                    b.Property<string>("Fingerprint");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Pattern");

                    b.Property<long>("Size");

                    b.Property<Guid>("UserId");

                    b.HasKey("Id");

                    b.HasIndex("UserId");

                    b.ToTable("FileWhitelist");
                });

            // Groups form a tree through the nullable ParentId, which points at another Group; a
            // null ParentId marks a top-level group. Deleting a group cascades to its
            // GroupPolicies and ScheduledGroups, but not to its child groups, devices or
            // deployments.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Group", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("ValvarelServerId");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Description");

                    b.Property<string>("DistinguishedName");

                    b.Property<Guid?>("ExpressionId");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    // Ordinal is an unconstrained int, as on the policy join tables.
                    b.Property<int>("Ordinal");

                    b.Property<Guid?>("ParentId");

                    b.Property<int>("Type");

                    b.HasKey("Id");

                    // Each of the three optional foreign keys on Group gets its own index.
                    b.HasIndex("ValvarelServerId");

                    b.HasIndex("ExpressionId");

                    b.HasIndex("ParentId");

                    b.ToTable("Groups");
                });

            // GroupPolicy is the group-side counterpart of DevicePolicy: a Group–Policy link with
            // its own key and an Ordinal. Both foreign keys are required and cascade, and the pair
            // is not unique.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.GroupPolicy", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid>("GroupId");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<int>("Ordinal");

                    b.Property<Guid>("PolicyId");

                    b.HasKey("Id");

                    b.HasIndex("GroupId");

                    b.HasIndex("PolicyId");

                    b.ToTable("GroupPolicies");
                });

            // InstalledApplication rows hang off an optional DeviceId without cascade. ProductId
            // here is a string column, and no relationship links it to the Guid ProductId on
            // Policy.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.InstalledApplication", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("DeviceId");

                    b.Property<string>("Name");

                    b.Property<string>("ProductId");

                    b.Property<string>("Publisher");

                    b.Property<string>("Version");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.ToTable("InstalledApplications");
                });

            // Installer has no relationships. Its AgentType, Architecture, ValvarelOperatingSystem
            // and Language int columns share names with columns on Deployment, but the model does
            // not link the two tables.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Installer", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AgentType");

                    b.Property<int>("Architecture");

                    b.Property<int>("ValvarelOperatingSystem");

                    b.Property<DateTime>("CreationTime");

                    b.Property<int>("Language");

                    b.Property<string>("Version");

                    b.HasKey("Id");

                    b.ToTable("Installers");
                });

            // Each NetworkAdapter row holds one adapter, with addresses, subnets and masks for
            // both IPv4 and IPv6 stored as text. It links to a Device through an optional key.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.NetworkAdapter", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("DeviceId");

                    b.Property<string>("IPv4Address");

                    b.Property<string>("IPv4Subnet");

                    b.Property<string>("IPv4SubnetMask");

                    b.Property<string>("IPv6Address");

                    b.Property<string>("IPv6Subnet");

                    b.Property<string>("IPv6SubnetMask");

                    b.Property<string>("Mac");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.ToTable("NetworkAdapters");
                });

            // Permission belongs to a required Role and is deleted with it. Key has no unique
            // index, so the same key can appear more than once for one role.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Permission", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Key");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<Guid>("RoleId");

                    b.HasKey("Id");

                    b.HasIndex("RoleId");

                    b.ToTable("Permissions");
                });

            // ProductId is a required Guid with no relationship declared, so the database does not
            // check it against any other table. Deleting a Policy cascades to its DevicePolicies,
            // GroupPolicies and PolicyProperties.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Policy", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<Guid>("ProductId");

                    b.HasKey("Id");

                    b.ToTable("Policies");
                });

            // PolicyProperty stores Name, Type and Value as text under a required Policy and is
            // deleted with it. Type is a string here, unlike the int Type columns elsewhere.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.PolicyProperty", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<Guid>("PolicyId");

                    b.Property<int>("State");

                    b.Property<string>("Type");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("PolicyId");

                    b.ToTable("PolicyProperties");
                });

            // PolicyVersion has no foreign key, so nothing in this model ties a version row to a
            // particular Policy.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.PolicyVersion", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Value");

                    b.Property<int>("Version");

                    b.HasKey("Id");

                    b.ToTable("PolicyVersions");
                });

            // ResetDatabase holds Min/Max pairs of long version bounds for API, Gbs, Gms, Pes and
            // Uas, plus an optional Attachment. The model sets no rule between a Min and its Max.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ResetDatabase", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("ApiVersionMax");

                    b.Property<long>("ApiVersionMin");

                    b.Property<int>("AppType");

                    b.Property<int>("Architecture");

                    b.Property<Guid?>("AttachmentId");

                    b.Property<bool>("ClearCSNCache");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<long>("GbsVersionMax");

                    b.Property<long>("GbsVersionMin");

                    b.Property<long>("GmsVersionMax");

                    b.Property<long>("GmsVersionMin");

                    b.Property<bool>("IsDeleted");

                    // Language (text) and LanguageEnum (int) are separate columns, and the model
                    // does not keep them in step.
                    b.Property<string>("Language");

                    b.Property<int>("LanguageEnum");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<int>("OperatingSystem");

                    b.Property<long>("PesVersionMax");

                    b.Property<long>("PesVersionMin");

                    b.Property<long>("UasVersionMax");

                    b.Property<long>("UasVersionMin");

                    b.Property<int>("UpdateChannel");

                    b.Property<long>("Version");

                    b.HasKey("Id");

                    b.HasIndex("AttachmentId");

                    b.ToTable("ResetDatabases");
                });

            // A Role owns its Permissions and UserRoles, and both are deleted with the role.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Role", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("Roles");
                });

            // ScanLog belongs to a required Agent and is removed with it. FileScanLogEntries may
            // reference it through their optional ScanLogId.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScanLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid>("AgentId");

                    b.Property<DateTime>("EndDate");

                    // InfectedObjectsCount and ScannedObjectsCount are plain ints, and nothing in
                    // the model relates them to the entry rows.
                    b.Property<int>("InfectedObjectsCount");

                    b.Property<int>("ScanType");

                    b.Property<int>("ScannedObjectsCount");

                    b.Property<DateTime>("StartDate");

                    b.Property<string>("TaskName");

                    b.HasKey("Id");

                    b.HasIndex("AgentId");

                    b.ToTable("ScanLogs");
                });

            // ScheduledDevice links a ScheduledTask to a Device with its own key. Both foreign
            // keys are required and cascade, Device has no inverse collection, and no unique index
            // prevents duplicate pairs.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledDevice", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid>("DeviceId");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<Guid>("ScheduledTaskId");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.HasIndex("ScheduledTaskId");

                    b.ToTable("ScheduledDevices");
                });

            // ScheduledGroup does the same for Groups: both keys are required and cascade, and
            // Group has no collection of these rows.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledGroup", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid>("GroupId");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<Guid>("ScheduledTaskId");

                    b.HasKey("Id");

                    b.HasIndex("GroupId");

                    b.HasIndex("ScheduledTaskId");

                    b.ToTable("ScheduledGroups");
                });

            // Deleting a ScheduledTask cascades to its ScheduledDevices, ScheduledGroups and
            // ScheduledTaskProperties.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledTask", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<int>("State");

                    b.HasKey("Id");

                    b.ToTable("ScheduledTasks");
                });

            // Each ScheduledTaskProperty belongs to a required ScheduledTask and is deleted with
            // it.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledTaskProperty", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    // EndDate is the only nullable timestamp here, while StartDate is required, so
                    // an open-ended schedule is stored as NULL in EndDate.
                    b.Property<DateTime?>("EndDate");

                    // Hour and Minute are plain ints with no range check in the model, so keeping
                    // them within clock values is left to the code that writes them.
                    b.Property<int>("Hour");

                    b.Property<bool>("IsEnd");

                    b.Property<int>("Minute");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<int>("ReportType");

                    b.Property<Guid>("ScheduledTaskId");

                    // ServerTaskPropertyJson is stored as unbounded text, and the model neither
                    // parses nor validates it.
                    b.Property<string>("ServerTaskPropertyJson");

                    b.Property<int>("ServerTaskPropertyType");

                    b.Property<int>("ServerTaskType");

                    b.Property<DateTime>("StartDate");

                    b.Property<bool>("StartImmediately");

                    b.Property<int>("TaskType");

                    b.Property<int>("TimeType");

                    b.Property<int>("WeekType");

                    b.HasKey("Id");

                    b.HasIndex("ScheduledTaskId");

                    b.ToTable("ScheduledTaskProperties");
                });

            // A ServerTask owns its ServerTaskEntries, which are deleted with it.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ServerTask", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<int>("Status");

                    b.Property<int>("Type");

                    b.HasKey("Id");

                    b.ToTable("ServerTasks");
                });

            // ServerTaskEntry stores Key, Type and Value under a required ServerTask. Key has no
            // unique index, so one task may hold the same key twice.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ServerTaskEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Key");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<Guid>("ServerTaskId");

                    b.Property<int>("Type");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("ServerTaskId");

                    b.ToTable("ServerTaskEntries");
                });

            // Setting is a standalone Key/Value table. Key has no index or uniqueness here, so
            // duplicate keys are possible and lookups by key have no index to use.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Setting", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Key");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // FreeSize and TotalSize are long columns, and the disk links to a Device through an
            // optional key without cascade.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.StorageDisk", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("DeviceId");

                    b.Property<long>("FreeSize");

                    b.Property<string>("Name");

                    b.Property<long>("TotalSize");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.ToTable("StorageDisks");
                });

            // Deleting a Threat cascades to every FileScanLogEntry and UrlScanLogEntry that
            // references it.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Threat", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<int>("ThreatType");

                    b.HasKey("Id");

                    b.ToTable("Threats");
                });

            // Update shares FileName, OldVersion, Version, UpdateType and IsDeleted with
            // Attachment and may point at one through AttachmentId. DefinitionTime is nullable,
            // while CreationTime and ModificationTime are required.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Update", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("AgentType");

                    b.Property<int>("Architecture");

                    b.Property<Guid?>("AttachmentId");

                    b.Property<int>("Channel");

                    b.Property<bool>("ClearCSNCache");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<DateTime?>("DefinitionTime");

                    b.Property<string>("FileName");

                    b.Property<bool>("IsDeleted");

                    b.Property<string>("Language");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<long>("OldVersion");

                    b.Property<int>("OperatingSystem");

                    b.Property<int>("UpdateType");

                    b.Property<long>("Version");

                    b.HasKey("Id");

                    b.HasIndex("AttachmentId");

                    b.ToTable("Updates");
                });

            // UrlScanLogEntry uses the same unique (AgentId, ThreatId, Id) index as
            // FileScanLogEntry, which again doubles as the AgentId index.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UrlScanLogEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Action");

                    b.Property<Guid>("AgentId");

                    b.Property<int>("Category");

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<DateTime>("DetectedAt");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    // ScanLogId here is a plain nullable column with no relationship or index
                    // declared. Unlike on FileScanLogEntry, the database does not check its value
                    // against ScanLogs.
                    b.Property<Guid?>("ScanLogId");

                    b.Property<Guid>("ThreatId");

                    b.HasKey("Id");

                    b.HasIndex("ThreatId");

                    b.HasIndex("AgentId", "ThreatId", "Id")
                        .IsUnique();

                    b.ToTable("UrlScanLogEntries");
                });

            // UsbEntry records a SerialNumber under a required User and is deleted with that user.
            // User has no collection of these rows.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UsbEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Description");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("SerialNumber");

                    b.Property<Guid>("UserId");

                    b.HasKey("Id");

                    b.HasIndex("UserId");

                    b.ToTable("UsbEntries");
                });

            // User includes PermittedIpAddresses, matching the column Up adds. Deleting a user
            // cascades to UserRoles, UserTokens, UsbEntries and both file lists. Devices and
            // AgentSubtasks that reference the user fall under the optional-relationship rule
            // instead.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.User", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<string>("Culture");

                    b.Property<string>("Description");

                    b.Property<string>("DistinguishedName");

                    b.Property<string>("FullName");

                    b.Property<bool>("IsLoginEnable");

                    b.Property<bool>("IsRegisterDeviceEnable");

                    b.Property<bool>("IsVisible");

                    b.Property<string>("LastLoginHostAddress");

                    b.Property<DateTime>("LastLoginTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<string>("Name");

                    b.Property<string>("Password");

                    // This is a nullable nvarchar(max) column. The model imposes no format on its
                    // contents, so how addresses are written and parsed is up to the code that
                    // uses it.
                    b.Property<string>("PermittedIpAddresses");

                    b.Property<string>("PhoneNumber");

                    b.Property<int>("SumOfPageId");

                    b.Property<int>("TimezoneOffset");

                    b.Property<int>("WidgetType");

                    b.HasKey("Id");

                    b.ToTable("Users");
                });

            // UserRole joins User and Role with its own key. Both sides cascade, and no unique
            // index stops a user holding the same role twice.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UserRole", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<Guid?>("CreatedByUserId");

                    b.Property<DateTime>("CreationTime");

                    b.Property<Guid?>("ModifedByUserId");

                    b.Property<DateTime>("ModificationTime");

                    b.Property<Guid>("RoleId");

                    b.Property<Guid>("UserId");

                    b.HasKey("Id");

                    b.HasIndex("RoleId");

                    b.HasIndex("UserId");

                    b.ToTable("UserRoles");
                });

            // UserToken has only timestamps and a required UserId. The database does not enforce
            // expiry, so rows past ExpireTime stay until code deletes them.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UserToken", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreationTime");

                    b.Property<DateTime>("ExpireTime");

                    b.Property<Guid>("UserId");

                    b.HasKey("Id");

                    b.HasIndex("UserId");

                    b.ToTable("UserTokens");
                });

            // A WindowsUpdate row has a required Time and an optional DeviceId without cascade.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.WindowsUpdate", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Description");

                    b.Property<Guid?>("DeviceId");

                    b.Property<string>("Name");

                    b.Property<DateTime>("Time");

                    b.HasKey("Id");

                    b.HasIndex("DeviceId");

                    b.ToTable("WindowsUpdates");
                });

            // Each Entity call from here on reopens an entity type defined above and adds its
            // relationships, using foreign key columns declared in the first pass. HasOne/WithMany
            // describes a many-to-one link. An explicit Cascade means deleting the principal row
            // also deletes its dependents, here every agent of a device.
            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Agent", b =>
                {
                    // This starts a cascade chain: deleting a Device removes its Agents, and each
                    // Agent deletion in turn removes that agent's Subtasks, ScanLogs and file and
                    // URL scan entries.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("Agents")
                        .HasForeignKey("DeviceId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.AgentSubtask", b =>
                {
                    // A subtask has two cascading principals, so deleting either its Agent or its
                    // AgentTask removes it.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Agent", "Agent")
                        .WithMany("Subtasks")
                        .HasForeignKey("AgentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    b.HasOne("Valvarel.RemoteAdministrator.Models.AgentTask", "Task")
                        .WithMany("Subtasks")
                        .HasForeignKey("TaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    // An optional relationship with no OnDelete uses EF Core's default
                    // ClientSetNull. When a User is deleted, tracked subtasks get UserId set to
                    // null, but the database constraint takes no action, so untracked subtasks
                    // still pointing at the user make the delete fail. WithMany() without a name
                    // means User has no collection of subtasks.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany()
                        .HasForeignKey("UserId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Deployment", b =>
                {
                    // WithMany() with no name means Group exposes no Deployments collection, so
                    // deployments can only be reached from the Deployment side.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Group", "Group")
                        .WithMany()
                        .HasForeignKey("GroupId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Device", b =>
                {
                    // Both links on Device are optional and do not cascade. A Group or User that
                    // still has devices can only be deleted if those devices are loaded, so EF
                    // Core can clear their key, or are reassigned first.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Group", "Group")
                        .WithMany("Devices")
                        .HasForeignKey("GroupId");

                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany("Devices")
                        .HasForeignKey("UserId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.DeviceIdentifier", b =>
                {
                    // This link, like those from InstalledApplication, NetworkAdapter, StorageDisk
                    // and WindowsUpdate below, is optional without cascade. Deleting a Device with
                    // such rows works only if they are loaded and get their DeviceId set to null;
                    // otherwise the database rejects it.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("DeviceIdentifiers")
                        .HasForeignKey("DeviceId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.DeviceLocation", b =>
                {
                    // Location rows are required children of a Device and go with it.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("DeviceLocations")
                        .HasForeignKey("DeviceId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.DevicePolicy", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("DevicePolicies")
                        .HasForeignKey("DeviceId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    // A DevicePolicy row is removed when either its Device or its Policy is
                    // deleted.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Policy", "Policy")
                        .WithMany("DevicePolicies")
                        .HasForeignKey("PolicyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.FileBlacklistEntry", b =>
                {
                    // Deleting a User removes its blacklist entries, and User has no collection of
                    // them.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.FileScanLogEntry", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Agent", "Agent")
                        .WithMany("FileScanLogEntries")
                        .HasForeignKey("AgentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    // The ScanLog link is optional with no cascade, so deleting a ScanLog directly
                    // follows the ClientSetNull rule for its entries.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.ScanLog", "ScanLog")
                        .WithMany("FileScanLogEntries")
                        .HasForeignKey("ScanLogId");

                    // Threat deletion cascades here, so removing a Threat also clears its file
                    // detections across every agent.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Threat", "Threat")
                        .WithMany("FileScanLogEntries")
                        .HasForeignKey("ThreatId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.FileWhitelistEntry", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Group", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.ValvarelServer", "ValvarelServer")
                        .WithMany("Groups")
                        .HasForeignKey("ValvarelServerId");

                    // Expression has no Groups collection. Deleting an Expression still in use
                    // relies on ClientSetNull for the groups that are loaded.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Expression", "Expression")
                        .WithMany()
                        .HasForeignKey("ExpressionId");

                    // Parent and Children are the two ends of one relationship on the same table.
                    // Without cascade, deleting a parent turns its loaded children into top-level
                    // groups (ParentId null), and the database rejects the delete if unloaded
                    // children remain.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Group", "Parent")
                        .WithMany("Children")
                        .HasForeignKey("ParentId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.GroupPolicy", b =>
                {
                    // A GroupPolicy row is removed when either its Group or its Policy is deleted.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Group", "Group")
                        .WithMany("GroupPolicies")
                        .HasForeignKey("GroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    b.HasOne("Valvarel.RemoteAdministrator.Models.Policy", "Policy")
                        .WithMany("GroupPolicies")
                        .HasForeignKey("PolicyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.InstalledApplication", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("InstalledApplications")
                        .HasForeignKey("DeviceId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.NetworkAdapter", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("NetworkAdapters")
                        .HasForeignKey("DeviceId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Permission", b =>
                {
                    // Permissions are removed along with their Role.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Role", "Role")
                        .WithMany("Permissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.PolicyProperty", b =>
                {
                    // Properties are removed along with their Policy.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Policy", "Policy")
                        .WithMany("PolicyProperties")
                        .HasForeignKey("PolicyId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ResetDatabase", b =>
                {
                    // Attachment exposes both ResetDatabases and Updates collections, and neither
                    // link cascades. Loaded rows that reference a deleted attachment have their
                    // AttachmentId set to null instead of being deleted.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Attachment", "Attachment")
                        .WithMany("ResetDatabases")
                        .HasForeignKey("AttachmentId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScanLog", b =>
                {
                    // ScanLogs are removed along with their Agent.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Agent", "Agent")
                        .WithMany("ScanLogs")
                        .HasForeignKey("AgentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledDevice", b =>
                {
                    // Device has no collection of scheduled rows, but deleting a Device still
                    // removes them.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany()
                        .HasForeignKey("DeviceId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    // Deleting a ScheduledTask removes its device links.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.ScheduledTask", "ScheduledTask")
                        .WithMany("ScheduledDevices")
                        .HasForeignKey("ScheduledTaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledGroup", b =>
                {
                    // Group has no collection of scheduled rows, but deleting a Group still
                    // removes them.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Group", "Group")
                        .WithMany()
                        .HasForeignKey("GroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    b.HasOne("Valvarel.RemoteAdministrator.Models.ScheduledTask", "ScheduledTask")
                        .WithMany("ScheduledGroups")
                        .HasForeignKey("ScheduledTaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ScheduledTaskProperty", b =>
                {
                    // Properties are removed along with their ScheduledTask.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.ScheduledTask", "ScheduledTask")
                        .WithMany("ScheduledTaskProperties")
                        .HasForeignKey("ScheduledTaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.ServerTaskEntry", b =>
                {
                    // Entries are removed along with their ServerTask.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.ServerTask", "ServerTask")
                        .WithMany("ServerTaskEntries")
                        .HasForeignKey("ServerTaskId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.StorageDisk", b =>
                {
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("StorageDisks")
                        .HasForeignKey("DeviceId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.Update", b =>
                {
                    // This link is optional without cascade, matching the ResetDatabase link to
                    // Attachment.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Attachment", "Attachment")
                        .WithMany("Updates")
                        .HasForeignKey("AttachmentId");
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UrlScanLogEntry", b =>
                {
                    // Both principals cascade, so a URL entry is removed with either its Agent or
                    // its Threat.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Agent", "Agent")
                        .WithMany("UrlScanLogEntries")
                        .HasForeignKey("AgentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    b.HasOne("Valvarel.RemoteAdministrator.Models.Threat", "Threat")
                        .WithMany("UrlScanLogEntries")
                        .HasForeignKey("ThreatId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UsbEntry", b =>
                {
                    // USB entries are removed along with their User.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UserRole", b =>
                {
                    // A UserRole row is removed when either its Role or its User is deleted.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Role", "Role")
                        .WithMany("UserRoles")
                        .HasForeignKey("RoleId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany("UserRoles")
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.UserToken", b =>
                {
                    // Deleting a User removes all of its tokens.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.User", "User")
                        .WithMany("UserTokens")
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Valvarel.RemoteAdministrator.Models.WindowsUpdate", b =>
                {
                    // This is the last optional, non-cascading per-device link, under the same
                    // ClientSetNull rule as the other inventory tables.
                    b.HasOne("Valvarel.RemoteAdministrator.Models.Device", "Device")
                        .WithMany("WindowsUpdates")
                        .HasForeignKey("DeviceId");
                });
#pragma warning restore 612, 618
        }
    }
}
