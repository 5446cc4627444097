using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Report;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// A fresh PostgreSQL database migrated with Valvarel.RemoteAdministrator.PostgreSqlMigrations: a
/// parent group with a child group, one more group, a device with an agent in the child and in the
/// other group, and file threats reported by both agents.
/// </summary>
public sealed class ReportDatabase : TestDatabase
{
    public ValvarelDbContext Db { get; }
    public Guid ParentGroupId { get; } = Guid.NewGuid();
    public Guid ChildDeviceId { get; } = Guid.NewGuid();
    public Guid ChildThreatId { get; } = Guid.NewGuid();

    public ReportDatabase() : base("report_test")
    {
        Db = Context();

        var childGroup = new Group { Id = Guid.NewGuid(), Name = "child", ParentId = ParentGroupId };
        var otherGroup = new Group { Id = Guid.NewGuid(), Name = "other" };
        Db.Groups.AddRange(new Group { Id = ParentGroupId, Name = "parent" }, childGroup, otherGroup);
        var childDevice = new Device { Id = ChildDeviceId, Name = "child-pc", GroupId = childGroup.Id, LastSeenTime = DateTime.UtcNow };
        var otherDevice = new Device { Id = Guid.NewGuid(), Name = "other-pc", GroupId = otherGroup.Id, LastSeenTime = DateTime.UtcNow };
        Db.Devices.AddRange(childDevice, otherDevice);
        var childAgent = new Agent { Id = Guid.NewGuid(), DeviceId = childDevice.Id, Type = AgentType.EndpointSecurity, LastSeenTime = DateTime.UtcNow };
        var otherAgent = new Agent { Id = Guid.NewGuid(), DeviceId = otherDevice.Id, Type = AgentType.EndpointSecurity, LastSeenTime = DateTime.UtcNow };
        Db.Agents.AddRange(childAgent, otherAgent);
        var otherThreat = new Threat { Id = Guid.NewGuid(), Name = "Other.Threat", ThreatType = ThreatType.File };
        Db.Threats.AddRange(new Threat { Id = ChildThreatId, Name = "Child.Threat", ThreatType = ThreatType.File }, otherThreat);
        Db.FileScanLogEntries.AddRange(
            new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = childAgent.Id, ThreatId = ChildThreatId, DetectedAt = DateTime.UtcNow, Location = "c:\\a.exe" },
            new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = childAgent.Id, ThreatId = ChildThreatId, DetectedAt = DateTime.UtcNow, Location = "c:\\b.exe" },
            new FileScanLogEntry { Id = Guid.NewGuid(), AgentId = otherAgent.Id, ThreatId = otherThreat.Id, DetectedAt = DateTime.UtcNow, Location = "c:\\c.exe" });
        Db.SaveChanges();
    }

    public override void Dispose()
    {
        Db.Dispose();
        base.Dispose();
    }
}

public class ReportTests : IClassFixture<ReportDatabase>
{
    private readonly ReportDatabase _data;

    public ReportTests(ReportDatabase data) => _data = data;

    [Fact]
    public void FileThreatReportOfAGroupCountsTheThreatsOfItsSubgroupsDevicesOnly()
    {
        var reportCreation = new ReportCreation { ReportType = ReportType.FileThreats, GroupIds = new List<Guid> { _data.ParentGroupId } };

        // The query as ValvarelReporter runs it: the SQL with the paging clause of part 0.
        var query = GetReportQuery.Get<string>(reportCreation, _data.Db) + ExpressionHelper.LoopIt("ReportCount", 0, true);
        var threats = _data.Db.Database.GetModelFromQuery<ThreatDto>(query).ToList();

        var threat = Assert.Single(threats);
        Assert.Equal(_data.ChildThreatId, threat.Id);
        Assert.Equal("Child.Threat", threat.Name);
        Assert.Equal(2, threat.ReportCount);
        Assert.Equal(1, threat.AffectedDeviceCount);
    }

    [Fact]
    public void DeviceReportOfAGroupListsTheDevicesBelowIt()
    {
        var reportCreation = new ReportCreation { ReportType = ReportType.Devices, GroupIds = new List<Guid> { _data.ParentGroupId } };

        var devices = GetReportQuery.Get<IQueryable<Device>>(reportCreation, _data.Db).ToList();

        Assert.Equal(_data.ChildDeviceId, Assert.Single(devices).Id);
    }

    [Fact]
    public void GroupFiltersKeepTheRowsOfTheGroupAndItsSubgroups()
    {
        var groups = new[] { _data.ParentGroupId };

        var devices = _data.Db.Devices.Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_data.Db, groups)).ToList();
        var logs = _data.Db.FileScanLogEntries.Where(ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_data.Db, groups)).ToList();
        var noGroup = _data.Db.Devices.Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_data.Db, Array.Empty<Guid>())).ToList();

        Assert.Equal(_data.ChildDeviceId, Assert.Single(devices).Id);
        Assert.Equal(2, logs.Count);
        Assert.All(logs, x => Assert.Equal(_data.ChildThreatId, x.ThreatId));
        Assert.Empty(noGroup);
    }

    [Fact]
    public void LoopItTakesTheCounterthPartOfTheExportsSize()
    {
        var rows = Enumerable.Range(0, 250_000).ToList();

        // Excel and CSV parts hold 100000 rows, PDF and HTML parts 10000.
        var excelPart = rows.LoopIt(2, true).ToList();
        var pdfPart = rows.AsQueryable().LoopIt(3, true, ReportExportType.Pdf).ToList();

        Assert.Equal(50_000, excelPart.Count);
        Assert.Equal(200_000, excelPart[0]);
        Assert.Equal(Enumerable.Range(30_000, 10_000), pdfPart);
        Assert.Equal(250_000, rows.LoopIt(2, false).Count());
    }
}
