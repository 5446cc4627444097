using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Valvarel.RemoteAdministrator.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Xunit;

namespace Valvarel.RemoteAdministrator.Tests;

/// <summary>
/// Rules of the console server's support layer that its jobs rest on.
/// </summary>
public class ConsoleServerSupportTests
{
    [Fact]
    public async Task InputSanitizationStripsMarkupFromQueryRouteAndJsonStrings()
    {
        var context = new DefaultHttpContext();
        context.Request.QueryString = new QueryString("?name=%3Cb%3Ebold%3C%2Fb%3E%20&id=7");
        context.Request.RouteValues["group"] = "<i>g</i>";
        context.Request.ContentType = "application/json";
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"Name\":\"<script>x</script>pc onerror=1\",\"Count\":3}"));
        string seenBody = null;

        await new InputSanitizationMiddleware(async c => seenBody = await new StreamReader(c.Request.Body).ReadToEndAsync())
            .InvokeAsync(context);

        Assert.Equal("bold", context.Request.Query["name"]);
        Assert.Equal("7", context.Request.Query["id"]);
        Assert.Equal("g", context.Request.RouteValues["group"]);
        Assert.Equal("{\"Name\":\"xpc on_error=1\",\"Count\":3}", seenBody);

        // A body that is not a JSON object passes through unchanged.
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("[\"<b>a</b>\"]"));
        await new InputSanitizationMiddleware(async c => seenBody = await new StreamReader(c.Request.Body).ReadToEndAsync())
            .InvokeAsync(context);
        Assert.Equal("[\"<b>a</b>\"]", seenBody);
    }

    [Fact]
    public void ReportTypesAndTheirFlagsMapBothWays()
    {
        // Report type n is flag bit n - 1, and a template's flag sum lists its report types.
        Assert.Equal(ReportTypeFlag.ThreatLogs, ReportType.ThreatLogs.GetReportTypeFlag());
        Assert.Equal(ReportType.DeactivatedUsers, ReportTypeFlag.DeactivatedUsers.GetReportType());
        Assert.Equal(new[] { ReportType.Threats, ReportType.Devices },
            (ReportTypeFlag.Threats | ReportTypeFlag.Devices).GetReportTypeIEnumerable());
        Assert.Equal(ReportType.Undefined, (ReportTypeFlag.Threats | ReportTypeFlag.Devices).GetReportType());
        Assert.Equal(AppTypeFlag.Agent, AgentType.Agent.GetAppTypeFlag());
        Assert.Equal(ValvarelOperatingSystemFlag.MacOS, ValvarelOperatingSystem.MacOS.GetValvarelOperatingSystemFlag());
        Assert.Throws<System.ArgumentOutOfRangeException>(() => AgentType.UpdateServer.GetAppTypeFlag());
    }

    [Fact]
    public async Task ScheduledJobRunsOnceUnlessToldToRepeat()
    {
        // A backup, an export or a service restart is scheduled as one delayed run; the hourly
        // and per-minute runners pass false to repeat.
        int once = 0, repeated = 0;
        Workflow.WorkflowTaskScheduler.Schedule(System.TimeSpan.FromMilliseconds(20), () => Interlocked.Increment(ref once));
        Workflow.WorkflowTaskScheduler.Schedule(System.TimeSpan.FromMilliseconds(20), () => Interlocked.Increment(ref repeated), false);
        await Task.Delay(500);
        Assert.Equal(1, once);
        Assert.True(repeated > 1);
    }
}
