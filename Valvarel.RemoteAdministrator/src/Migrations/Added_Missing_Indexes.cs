/*
 * Adds nine nonclustered indexes and nine multi-column statistics objects to the Agents, Devices,
 * Threats, FileScanLogEntries and UrlScanLogEntries tables, as an Entity Framework Core migration
 * tied to ValvarelDbContext. Up sends one raw SQL batch per object, and each batch first checks
 * the catalog so that an object already present is left alone. Down drops exactly the same
 * objects, each behind a matching existence check. The statements use sys.indexes, sys.stats and
 * OBJECT_ID, so the migration runs only against SQL Server, and the five tables must exist before
 * Up runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Valvarel.RemoteAdministrator.Migrations
{
    [DbContext(typeof(ValvarelDbContext))]
    [Migration("20250426113634_Added_Missing_Indexes")]
    public partial class Added_Missing_Indexes : Migration
    {
        /// <summary>
        /// Each Sql call runs as its own batch, in the order written. A check matches on both the
        /// name and OBJECT_ID of its table, so a name is looked up only on that table. If a table
        /// is missing, OBJECT_ID returns NULL and the comparison never matches. The NOT EXISTS test
        /// then passes, the CREATE fails, and the migration stops.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The composite key (Id, DeviceId) lets a lookup by Id return DeviceId from the index
            // alone, without reading the table row.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Agents_6_1301579675__K1_K6' AND object_id = OBJECT_ID('dbo.Agents'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_Agents_6_1301579675__K1_K6] 
                ON [dbo].[Agents] ([Id] ASC, [DeviceId] ASC) ON [PRIMARY];
            END
        ");

            // A statistics object built with CREATE STATISTICS is separate from the index above,
            // which is why Down removes it with its own DROP STATISTICS.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1301579675_1_6' AND object_id = OBJECT_ID('dbo.Agents'))
            BEGIN
                CREATE STATISTICS [_dta_stat_1301579675_1_6] 
                ON [dbo].[Agents] ([Id], [DeviceId]);
            END
        ");

            // Name sits only in the index leaf level as an INCLUDE column. It does not affect key
            // order, but a query that filters on Id and reads Name is answered from the index
            // alone.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Devices_6_1189579276__K1_15' AND object_id = OBJECT_ID('dbo.Devices'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_Devices_6_1189579276__K1_15] 
                ON [dbo].[Devices] ([Id] ASC) 
                INCLUDE ([Name]) ON [PRIMARY];
            END
        ");

            // SQL Server builds the histogram only on the leading column, PlatformSuiteMask, and
            // keeps density for the prefixes (PlatformSuiteMask) and (PlatformSuiteMask, Id).
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1189579276_19_1' AND object_id = OBJECT_ID('dbo.Devices'))
            BEGIN
                CREATE STATISTICS [_dta_stat_1189579276_19_1] 
                ON [dbo].[Devices] ([PlatformSuiteMask], [Id]);
            END
        ");

            // Same covering pattern as the Devices index: Id as the key and Name included.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Threats_6_821577965__K1_6' AND object_id = OBJECT_ID('dbo.Threats'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_Threats_6_821577965__K1_6] 
                ON [dbo].[Threats] ([Id] ASC) 
                INCLUDE ([Name]) ON [PRIMARY];
            END
        ");

            // The key order matters. A seek needs ThreatType as a leading equality, so a filter on
            // Id or CreationTime alone cannot seek on this index. ModificationTime and Name are
            // included so the matching rows need no lookup into the table.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Threats_6_821577965__K7_K1_K3_5_6' AND object_id = OBJECT_ID('dbo.Threats'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_Threats_6_821577965__K7_K1_K3_5_6] 
                ON [dbo].[Threats] ([ThreatType] ASC, [Id] ASC, [CreationTime] ASC) 
                INCLUDE ([ModificationTime], [Name]) ON [PRIMARY];
            END
        ");

            // This statistics object and the next two give the optimizer joint density for column
            // orders that no index key starts with, such as a CreationTime-led order.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_821577965_1_7_3' AND object_id = OBJECT_ID('dbo.Threats'))
            BEGIN
                CREATE STATISTICS [_dta_stat_821577965_1_7_3] 
                ON [dbo].[Threats] ([Id], [ThreatType], [CreationTime]);
            END
        ");

            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_821577965_3_1' AND object_id = OBJECT_ID('dbo.Threats'))
            BEGIN
                CREATE STATISTICS [_dta_stat_821577965_3_1] 
                ON [dbo].[Threats] ([CreationTime], [Id]);
            END
        ");

            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_821577965_7_3' AND object_id = OBJECT_ID('dbo.Threats'))
            BEGIN
                CREATE STATISTICS [_dta_stat_821577965_7_3] 
                ON [dbo].[Threats] ([ThreatType], [CreationTime]);
            END
        ");

            // The descending CreationTime key stores the newest rows first, so a newest-first TOP
            // query reads from the start of the index. With the six included columns, it never
            // touches the table.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_FileScanLogEntries_6_1589580701__K6D_1_2_3_7_9_14' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_FileScanLogEntries_6_1589580701__K6D_1_2_3_7_9_14]
                ON [dbo].[FileScanLogEntries] ([CreationTime] DESC)
                INCLUDE ([Id], [Action], [AgentId], [DetectedAt], [Location], [ThreatId]) ON [PRIMARY];
            END
        ");

            // Same shape as the previous index, keyed on DetectedAt descending. CreationTime is
            // absent from this include list.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_FileScanLogEntries_6_1589580701__K7D_1_2_3_9_14' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_FileScanLogEntries_6_1589580701__K7D_1_2_3_9_14]
                ON [dbo].[FileScanLogEntries] ([DetectedAt] DESC)
                INCLUDE ([Id], [Action], [AgentId], [Location], [ThreatId]) ON [PRIMARY];
            END
        ");

            // A seek on this index works for ThreatId alone or ThreatId with AgentId, but not for
            // AgentId alone, because ThreatId leads the key.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_FileScanLogEntries_6_1589580701__K14_K3' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_FileScanLogEntries_6_1589580701__K14_K3]
                ON [dbo].[FileScanLogEntries] ([ThreatId] ASC, [AgentId] ASC) ON [PRIMARY];
            END
        ");

            // Density here covers the prefixes ThreatId, then ThreatId+AgentId, then all three
            // columns with CreationTime.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1589580701_14_3_6' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
            BEGIN
                CREATE STATISTICS [_dta_stat_1589580701_14_3_6] 
                ON [dbo].[FileScanLogEntries] ([ThreatId], [AgentId], [CreationTime]);
            END
        ");

            // This statistics object leads with AgentId, the column order that the ThreatId-led
            // index above does not provide.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1589580701_3_14_7' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
            BEGIN
                CREATE STATISTICS [_dta_stat_1589580701_3_14_7] 
                ON [dbo].[FileScanLogEntries] ([AgentId], [ThreatId], [DetectedAt]);
            END
        ");

            // This is the UrlScanLogEntries counterpart of the CreationTime index on
            // FileScanLogEntries, with Location absent from the included columns.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_UrlScanLogEntries_6_1653580929__K6D_1_2_3_7_11' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_UrlScanLogEntries_6_1653580929__K6D_1_2_3_7_11]
                ON [dbo].[UrlScanLogEntries] ([CreationTime] DESC)
                INCLUDE ([Id], [Action], [AgentId], [DetectedAt], [ThreatId]) ON [PRIMARY];
            END
        ");

            // The name in the existence check and in CREATE are the same string, so a rerun finds
            // the index it made and skips it.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_UrlcanLogEntries_6_1589580701__K7D_1_2_3_9_14' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
            BEGIN
                CREATE NONCLUSTERED INDEX [_dta_index_UrlcanLogEntries_6_1589580701__K7D_1_2_3_9_14]
                ON [dbo].[UrlScanLogEntries] ([DetectedAt] DESC)
                INCLUDE ([Id], [Action], [AgentId], [ThreatId]) ON [PRIMARY];
            END
        ");

            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1653580929_11_3_6' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
            BEGIN
                CREATE STATISTICS [_dta_stat_1653580929_11_3_6] 
                ON [dbo].[UrlScanLogEntries] ([ThreatId], [AgentId], [CreationTime]);
            END
        ");

            // A statistics object of this name is also created on FileScanLogEntries. Statistics
            // names only need to be unique per table, and the check filters on this table's
            // OBJECT_ID, so the two are created independently.
            migrationBuilder.Sql(@"
            IF NOT EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1589580701_3_14_7' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
            BEGIN
                CREATE STATISTICS [_dta_stat_1589580701_3_14_7] 
                ON [dbo].[UrlScanLogEntries] ([AgentId], [ThreatId], [DetectedAt]);
            END
        ");
        }

        /// <summary>
        /// Drops the objects table by table, starting with UrlScanLogEntries and ending with
        /// Agents. Each drop is guarded by IF EXISTS, so an object that was never created or was
        /// removed by hand is skipped instead of failing. None of these objects depends on another,
        /// so their order is not forced.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no BEGIN/END, the IF governs only the single DROP that follows it.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_UrlScanLogEntries_6_1653580929__K6D_1_2_3_7_11' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
        DROP INDEX [_dta_index_UrlScanLogEntries_6_1653580929__K6D_1_2_3_7_11] ON [dbo].[UrlScanLogEntries];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_UrlcanLogEntries_6_1589580701__K7D_1_2_3_9_14' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
        DROP INDEX [_dta_index_UrlcanLogEntries_6_1589580701__K7D_1_2_3_9_14] ON [dbo].[UrlScanLogEntries];
    ");

            // DROP STATISTICS takes the table-qualified form table.statistics, unlike DROP INDEX,
            // which takes the name followed by ON table.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1653580929_11_3_6' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
        DROP STATISTICS [dbo].[UrlScanLogEntries].[_dta_stat_1653580929_11_3_6];
    ");

            // The check and the drop both name UrlScanLogEntries. The same-named statistics object
            // on FileScanLogEntries stays until its own drop further down.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1589580701_3_14_7' AND object_id = OBJECT_ID('dbo.UrlScanLogEntries'))
        DROP STATISTICS [dbo].[UrlScanLogEntries].[_dta_stat_1589580701_3_14_7];
    ");

            // The FileScanLogEntries drops remove the three indexes and two statistics objects
            // created for that table in Up.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_FileScanLogEntries_6_1589580701__K6D_1_2_3_7_9_14' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
        DROP INDEX [_dta_index_FileScanLogEntries_6_1589580701__K6D_1_2_3_7_9_14] ON [dbo].[FileScanLogEntries];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_FileScanLogEntries_6_1589580701__K7D_1_2_3_9_14' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
        DROP INDEX [_dta_index_FileScanLogEntries_6_1589580701__K7D_1_2_3_9_14] ON [dbo].[FileScanLogEntries];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_FileScanLogEntries_6_1589580701__K14_K3' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
        DROP INDEX [_dta_index_FileScanLogEntries_6_1589580701__K14_K3] ON [dbo].[FileScanLogEntries];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1589580701_14_3_6' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
        DROP STATISTICS [dbo].[FileScanLogEntries].[_dta_stat_1589580701_14_3_6];
    ");

            // Removes the FileScanLogEntries copy of the statistics name also used on
            // UrlScanLogEntries.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1589580701_3_14_7' AND object_id = OBJECT_ID('dbo.FileScanLogEntries'))
        DROP STATISTICS [dbo].[FileScanLogEntries].[_dta_stat_1589580701_3_14_7];
    ");

            // The Threats drops cover its two indexes and three statistics objects.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Threats_6_821577965__K1_6' AND object_id = OBJECT_ID('dbo.Threats'))
        DROP INDEX [_dta_index_Threats_6_821577965__K1_6] ON [dbo].[Threats];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Threats_6_821577965__K7_K1_K3_5_6' AND object_id = OBJECT_ID('dbo.Threats'))
        DROP INDEX [_dta_index_Threats_6_821577965__K7_K1_K3_5_6] ON [dbo].[Threats];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_821577965_1_7_3' AND object_id = OBJECT_ID('dbo.Threats'))
        DROP STATISTICS [dbo].[Threats].[_dta_stat_821577965_1_7_3];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_821577965_3_1' AND object_id = OBJECT_ID('dbo.Threats'))
        DROP STATISTICS [dbo].[Threats].[_dta_stat_821577965_3_1];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_821577965_7_3' AND object_id = OBJECT_ID('dbo.Threats'))
        DROP STATISTICS [dbo].[Threats].[_dta_stat_821577965_7_3];
    ");

            // Devices has one index and one statistics object to remove.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Devices_6_1189579276__K1_15' AND object_id = OBJECT_ID('dbo.Devices'))
        DROP INDEX [_dta_index_Devices_6_1189579276__K1_15] ON [dbo].[Devices];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1189579276_19_1' AND object_id = OBJECT_ID('dbo.Devices'))
        DROP STATISTICS [dbo].[Devices].[_dta_stat_1189579276_19_1];
    ");

            // Agents is handled last: its index first, then its separate statistics object.
            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = '_dta_index_Agents_6_1301579675__K1_K6' AND object_id = OBJECT_ID('dbo.Agents'))
        DROP INDEX [_dta_index_Agents_6_1301579675__K1_K6] ON [dbo].[Agents];
    ");

            migrationBuilder.Sql(@"
        IF EXISTS (SELECT 1 FROM sys.stats WHERE name = '_dta_stat_1301579675_1_6' AND object_id = OBJECT_ID('dbo.Agents'))
        DROP STATISTICS [dbo].[Agents].[_dta_stat_1301579675_1_6];
    ");
        }
    }
}
