/*
 * Stores and runs report templates. A template holds a name, a description, a combined flag value
 * of report types and column settings, and running one queues report tasks. Each action first
 * resolves the signed-in user. The write actions also build an audit record up front, so that
 * model-state failures, missing templates and successes are all logged against that one record.
 * Non-admins reach only templates they created, and a user counts as admin only when
 * CheckUserAdmin reports both IsAdmin and IsPermitted. A template can be run right after Post or
 * Put, through CreateReportTask, or as a graphical report. Running it expands the flag value into
 * single report types, creates one server task, and passes one ReportCreation per type to
 * TaskHelper.CreateReport.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Every action needs an authenticated caller and shares the "default" rate-limiting policy. The
/// routes sit under api/ReportTemplates and are hidden from the API explorer.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class ReportTemplatesController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper) : Controller
{
    /// <summary>
    /// The primary-constructor parameter context and _context refer to the same injected instance,
    /// so the actions below that use either one work on one change tracker.
    /// </summary>
    private readonly ValvarelDbContext _context = context;
    private readonly IMapper _mapper = mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper = inputControlHelper;

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // Lists only templates the caller created, even for admins, because the filter below
        // compares CreatedByUserId with the caller's id.
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(context, user, PageId.Undefined, PageId.Reports);

        // The projection and the filter stay an IQueryable, so DataTableQuery can apply its paging
        // or sorting on top before anything runs. The identity selector returns the DTOs
        // unchanged.
        var query = _mapper.ProjectTo<ReportTemplateDto>(_context.ReportTemplates)
            .Where(x => x.CreatedByUserId == user.Id);

        var result = await DataTableQuery.ExecuteAsync(this, query, x => x);

        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Post([FromBody] SettingReportEntryDto settingReportEntryDto)
    {
        // This check runs before any user lookup or audit record, so a missing body or missing
        // ReportTemplateInfo returns BadRequest without writing a log entry.
        if (settingReportEntryDto is null || settingReportEntryDto.ReportTemplateInfo is null)
        {
            return BadRequest();
        }

        // The audit record is built before validation because the input-control helper needs it to
        // log a rejected model state.
        var logAuditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ReportTemplates
        };

        var user = await this.FindAuthenticatedUserAsync(context);
        if (!this.ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(this.ModelState, logAuditLog, user);
        }

        UserHelper.CheckUserPermission(context, user, PageId.Reports, PageId.Undefined, logAuditLog);
        // A non-empty Message from the admin check stops the request before anything is written.
        var userResponse = await UserHelper.CheckUserAdmin(context, user.Id);
        if (!string.IsNullOrEmpty(userResponse.Message))
        {
            return BadRequest(userResponse.Message);
        }
        UserHelper.CheckUserPermission(context, user, PageId.Reports, PageId.Undefined);

        // The server assigns the id, the UTC creation time and the owner, so only name,
        // description, report-type flags and columns come from the request. The cast turns the
        // numeric SumOfReportTypeId into the ReportTypeFlag combination that CreateReport later
        // expands.
        var newReportTemplate = new ReportTemplate()
        {
            Id = Guid.NewGuid(),
            Name = settingReportEntryDto.ReportTemplateInfo.Name,
            Description = settingReportEntryDto.ReportTemplateInfo.Description,
            SumOfReportTypeId = (ReportTypeFlag)settingReportEntryDto.ReportTemplateInfo.SumOfReportTypeId,
            CreationTime = DateTime.UtcNow,
            CreatedByUserId = user.Id,
            ReportColumnsInfo = settingReportEntryDto.ReportColumnsInfo
        };

        _context.ReportTemplates.Add(newReportTemplate);
        // The template is saved before the optional run, so it stays stored even if building or
        // queueing the report fails afterwards.
        await _context.SaveChangesAsync();

        if (settingReportEntryDto.RunAtCreation)
        {
            // ReportExportType must be present when RunAtCreation is true, because its Value is
            // read here. The report runs with the groups, devices, threats and columns sent
            // alongside the template.
            var customReportDto = new CustomReportDto
            {
                SelectedGroups = settingReportEntryDto.SelectedGroups,
                DeviceIds = settingReportEntryDto.SelectedDevices,
                SelectedThreats = settingReportEntryDto.SelectedThreats,
                InstalledApplication = settingReportEntryDto.InstalledApplication,
                ReportExportType = settingReportEntryDto.ReportExportType!.Value,
                ReportColumnsInfo = settingReportEntryDto.ReportColumnsInfo
            };

            // The requested groups are checked against the user's permitted groups before any
            // report task is created.
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, logAuditLog, customReportDto.SelectedGroups);
            await CreateReport(customReportDto, newReportTemplate, user);
        }

        // Severity is set to Information only on this success path, and the template name becomes
        // the audit detail.
        logAuditLog.AuditLogSeverity = AuditLogSeverity.Information;
        logAuditLog.Details = newReportTemplate.Name;
        await _context.CreateAuditLogAsync(logAuditLog, user);

        return Ok(true);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var logAuditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ReportTemplates
        };
        var user = await this.FindAuthenticatedUserAsync(context);
        UserHelper.CheckUserPermission(context, user, PageId.Reports, PageId.Undefined, logAuditLog);
        var userHelperResponse = await UserHelper.CheckUserAdmin(context, user.Id);
        if (!string.IsNullOrEmpty(userHelperResponse.Message))
        {
            return BadRequest(userHelperResponse.Message);
        }

         // Both flags must be true for the caller to act on another user's template. Otherwise the
         // lookup also requires the caller to be the creator.
         var isAdminUser = userHelperResponse.IsAdmin && userHelperResponse.IsPermitted;
        ReportTemplate? reportTemplateDel;
        if(!isAdminUser)
        {
            reportTemplateDel = await context.ReportTemplates.FirstOrDefaultAsync(x=>x.Id == id && x.CreatedByUserId == user.Id);
        }
        else
        {
            reportTemplateDel = await context.ReportTemplates.FirstOrDefaultAsync(x=>x.Id == id);
        }

        // A template that does not exist and one owned by someone else look the same here. Both
        // are logged with Warning severity and answered with BadRequest.
        if (reportTemplateDel is null)
        {
            logAuditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(logAuditLog, user);
            return BadRequest();
        }

        _context.ReportTemplates.Remove(reportTemplateDel);
        await _context.SaveChangesAsync();

        logAuditLog.AuditLogSeverity = AuditLogSeverity.Information;
        // The name is read from the removed entity, which is still in memory after
        // SaveChangesAsync.
        logAuditLog.Details = reportTemplateDel.Name;
        await _context.CreateAuditLogAsync(logAuditLog, user);

        return Ok();
    }

    [HttpPut]
    public async Task<IActionResult> Put([FromBody] SettingReportEntryDto settingReportEntryDto)
    {
        if (settingReportEntryDto is null || settingReportEntryDto.ReportTemplateInfo is null)
        {
            return BadRequest();
        }

        var logAuditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Modify,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.ReportTemplates
        };

        var user = await this.FindAuthenticatedUserAsync(context);
        if (!this.ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(this.ModelState, logAuditLog, user);
        }
        UserHelper.CheckUserPermission(context, user, PageId.Reports, PageId.Undefined, logAuditLog);
        var userResponse = await UserHelper.CheckUserAdmin(context, user.Id);
        if (!string.IsNullOrEmpty(userResponse.Message))
        {
            return BadRequest(userResponse.Message);
        }

        // This is the same admin-or-owner rule as Delete, folded into one query condition. The
        // template is identified by ReportItemId, not by a route value.
        var isAdminUser = userResponse.IsAdmin && userResponse.IsPermitted;
        var reportTemplate = await _context.ReportTemplates.FirstOrDefaultAsync(x => x.Id == settingReportEntryDto.ReportItemId && (isAdminUser || x.CreatedByUserId == user.Id));
        
        if (reportTemplate == null)
        {
            logAuditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(logAuditLog, user);
            return NotFound();
        }

        // Only these four fields are overwritten; Id, CreationTime and CreatedByUserId keep their
        // stored values. The entity is tracked from the query above, so SaveChangesAsync writes
        // just the changed columns.
        reportTemplate.Name = settingReportEntryDto.ReportTemplateInfo.Name;
        reportTemplate.Description = settingReportEntryDto.ReportTemplateInfo.Description;
        reportTemplate.SumOfReportTypeId = (ReportTypeFlag)settingReportEntryDto.ReportTemplateInfo.SumOfReportTypeId;
        reportTemplate.ReportColumnsInfo = settingReportEntryDto.ReportColumnsInfo;

        await _context.SaveChangesAsync();

        // The RunAtCreation flag is reused here to run the template right after the edit, with the
        // same ReportExportType requirement as in Post.
        if (settingReportEntryDto.RunAtCreation)
        {
            var customReportDto = new CustomReportDto
            {
                SelectedGroups = settingReportEntryDto.SelectedGroups,
                DeviceIds = settingReportEntryDto.SelectedDevices,
                SelectedThreats = settingReportEntryDto.SelectedThreats,
                InstalledApplication = settingReportEntryDto.InstalledApplication,
                ReportExportType = settingReportEntryDto.ReportExportType!.Value,
                ReportColumnsInfo = settingReportEntryDto.ReportColumnsInfo
            };
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, logAuditLog, customReportDto.SelectedGroups);
            await CreateReport(customReportDto, reportTemplate, user);
        }

        logAuditLog.AuditLogSeverity = AuditLogSeverity.Information;
        logAuditLog.Details = reportTemplate.Name;
        await _context.CreateAuditLogAsync(logAuditLog, user);

        return Ok(true);
    }

    [HttpPost("reportTask/{id}")]
    public async Task<IActionResult> CreateReportTask(Guid id, [FromBody] CustomReportDto customReportDto,[FromQuery] ReportExportType reportExportType)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        // This audit record carries only the host address, because it is used only if model
        // validation fails. Success and not-found are not audited here.
        var logAuditLog = new AuditLog { HostAddress = this.GetRemoteIpAddressInt() };
        if (!this.ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(this.ModelState, logAuditLog, user);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined);
        var adminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        if (!string.IsNullOrEmpty(adminResponse.Message))
        {
            return BadRequest(adminResponse.Message);
        }
        // The body may be null, hence the null-conditional access. CreateReport then replaces a
        // null body with an Html-only default.
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups);
        var isAdminUser = adminResponse.IsAdmin && adminResponse.IsPermitted;
        var reportTemplate = await _context.ReportTemplates.FirstOrDefaultAsync(x => x.Id == id && (isAdminUser || x.CreatedByUserId == user.Id));
        if (reportTemplate == null)
        {
            // Unlike Put and Delete, a missing or foreign template returns NotFound without an
            // audit entry.
            return NotFound();
        }

        await CreateReport(customReportDto, reportTemplate, user);

        return Ok(true);
    }

    private async Task CreateReport(CustomReportDto customReportDto, ReportTemplate reportTemplate, User user)
    {
        var logAuditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Reports
        };
        // A missing body becomes an empty request that exports as Html, so a template can be run
        // without any parameters.
        if (customReportDto == null)
        {
            customReportDto = new CustomReportDto()
            {
                ReportExportType = ReportExportType.Html
            };
        }
        // An empty group selection is widened to every group the user is permitted to see.
        // Everything below then treats those groups as selected.
        if (user != null && !customReportDto.SelectedGroups.Any())
        {
            customReportDto.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();
        }

        var isMail = false;
        // The report types come from the template, not from the request, and any member with
        // numeric value 0 is dropped. Any ReportTypes the caller sent are overwritten.
        customReportDto.ReportTypes = reportTemplate.SumOfReportTypeId.GetReportTypeIEnumerable().Where(x => (long)x != 0).ToList();
        // Supplying receiver information marks the run as a mail run. This affects the server task
        // and adds a second, Send-type audit entry at the end.
        if (customReportDto.ReceiverInformation is not null)
        {
            isMail = true;
        }

        // One server task covers every report type in the template. Its name, taken from here,
        // becomes the audit detail.
        var serverTask = await TaskHelper.GetServerTaskValue(_context, user, ReportType.Custom, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType, isMail, GraphicalReportType.Pie, reportTemplate.Name);
        var customReports = new List<CustomReport>();
        // Every type gets a Waiting status entry first. The same list instance is passed to every
        // ReportCreation, so each report can see the state of its siblings.
        customReportDto.ReportTypes.ForEach(x =>
                customReports.Add(new CustomReport
                {
                    ReportType = x,
                    Status = ServerTaskStatus.Waiting
                }));
        foreach (var report in customReportDto.ReportTypes)
        {
            var customReport = customReports.FirstOrDefault(x => x.ReportType == report);
            if (customReport is null)
            {
                continue;
            }

            // The current type is marked Started just before its ReportCreation is built, while
            // later types are still Waiting.
            customReport.Status = ServerTaskStatus.Started;
            var reportCreation = new ReportCreation(serverTask, report, customReportDto, GraphicalReportType.Pie, customReports);

            // Selected threats are attached only to the ThreatDetails report.
            if (customReportDto.ReportTypes.Contains(ReportType.ThreatDetails) && report == ReportType.ThreatDetails)
            {
                reportCreation.SelectedThreats = customReportDto.SelectedThreats;
            }
            // Example: with types {ApplicationsOnSelectedDevicesAndOrGroups, X}, the applications
            // report gets the selected groups and devices, while X gets all of the user's
            // permitted groups and no devices. With types {X, Y}, both get the selected groups and
            // devices.
            if (customReportDto.ReportTypes.Contains(ReportType.ApplicationsOnSelectedDevicesAndOrGroups) && report == ReportType.ApplicationsOnSelectedDevicesAndOrGroups)
            {
                reportCreation.GroupIds = customReportDto.SelectedGroups;
                reportCreation.DeviceIds = customReportDto.DeviceIds;

            }
            else if (customReportDto.ReportTypes.Contains(ReportType.ApplicationsOnSelectedDevicesAndOrGroups) && report != ReportType.ApplicationsOnSelectedDevicesAndOrGroups)
            {
                reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            else if (!customReportDto.ReportTypes.Contains(ReportType.ApplicationsOnSelectedDevicesAndOrGroups))
            {
                reportCreation.GroupIds = customReportDto.SelectedGroups;
                reportCreation.DeviceIds = customReportDto.DeviceIds;
            }
            else if (!customReportDto.SelectedGroups.Any() && !customReportDto.DeviceIds.Any() && user.PermittedGroups.Any())
            {
                reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
           
            // The template name is passed so that it travels with each created report.
            await TaskHelper.CreateReport(reportCreation, user,reportTemplate.Name);
        }
        logAuditLog.AuditLogSeverity = AuditLogSeverity.Information;
        logAuditLog.Details = serverTask.Name;
        await _context.CreateAuditLogAsync(logAuditLog, user);

        // The extra Send entry records that this server task is also mailed. It shares the task
        // name as its detail.
        if (isMail)
        {
            var mailServerTaskModel = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Send,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };
            mailServerTaskModel.AuditLogSeverity = AuditLogSeverity.Information;
            mailServerTaskModel.Details = serverTask.Name;
            await _context.CreateAuditLogAsync(mailServerTaskModel, user);
        }
    }

    [HttpPost]
    [Route("{id}/createGraphicalReport/{graphicalReportType}")]
    public async Task<IActionResult> CreateGraphicalReport(Guid id, [FromBody] CustomReportDto customReportDto, GraphicalReportType graphicalReportType = GraphicalReportType.Pie)
    {
        var logAuditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Reports
        };
        var user = await this.FindAuthenticatedUserAsync(_context);
        if (!this.ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(this.ModelState, logAuditLog, user);
        }
        UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined, logAuditLog);
        // A null group list becomes empty, so the Any checks below can run, and the
        // permitted-group fallback then applies.
        if (customReportDto.SelectedGroups is null)
        {
            customReportDto.SelectedGroups = new();
        }

        await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups);

        // Unlike the other actions, the Message from the admin check is not consulted here; only
        // the two flags decide the admin-or-owner lookup.
        var adminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        var isAdminUser = adminResponse.IsAdmin && adminResponse.IsPermitted;
        var reportTemplate = await _context.ReportTemplates.FirstOrDefaultAsync(x => x.Id == id && (isAdminUser || x.CreatedByUserId == user.Id));
        if (reportTemplate == null)
        {
            logAuditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(logAuditLog, user);
            return NotFound();
        }

        customReportDto.ReportExportType = ReportExportType.Html;
        // As in CreateReport, the report types come from the template's flags with zero-valued
        // members removed.
        customReportDto.ReportTypes = reportTemplate.SumOfReportTypeId.GetReportTypeIEnumerable().Where(x =>(long)x != 0).ToList();
        var serverTask = await TaskHelper.GetServerTaskValue(_context, user, ReportType.Custom, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType, false, graphicalReportType, reportTemplate.Name);
        var customReports = new List<CustomReport>();
        customReportDto.ReportTypes.ForEach(x =>
                customReports.Add(new CustomReport
                {
                    ReportType = x,
                    Status = ServerTaskStatus.Waiting
                }));
        customReportDto.ReportExportType = ReportExportType.Html;

        foreach (var report in customReportDto.ReportTypes)
        {
            var customReport = customReports.FirstOrDefault(x => x.ReportType == report);
            if (customReport is null)
            {
                continue;
            }

            customReport.Status = ServerTaskStatus.Started;
            var reportCreation = new ReportCreation(serverTask, report, customReportDto, graphicalReportType, customReports);

            // With no groups selected, every report gets all of the user's permitted groups,
            // whatever its type.
            if (!customReportDto.SelectedGroups.Any() && user.PermittedGroups.Any())
            {
                reportCreation.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            else if (customReportDto.ReportTypes.Contains(ReportType.ApplicationsOnSelectedDevicesAndOrGroups) && report == ReportType.ApplicationsOnSelectedDevicesAndOrGroups)
            {
                reportCreation.GroupIds = customReportDto.SelectedGroups;
            }
            else if (customReportDto.ReportTypes.Contains(ReportType.ApplicationsOnSelectedDevicesAndOrGroups) && report != ReportType.ApplicationsOnSelectedDevicesAndOrGroups)
            {
                // When the applications report is part of the run, the other reports get a null
                // group list here, while CreateReport gives them the permitted groups instead.
                reportCreation.GroupIds = null;
            }
            else if (!customReportDto.ReportTypes.Contains(ReportType.ApplicationsOnSelectedDevicesAndOrGroups))
            {
                reportCreation.GroupIds = customReportDto.SelectedGroups;
            }
            // Unlike CreateReport, device ids are never set on the ReportCreation and the template
            // name is not passed.
            await TaskHelper.CreateReport(reportCreation, user);
        }
        logAuditLog.AuditLogSeverity = AuditLogSeverity.Information;
        logAuditLog.Details = serverTask.Name;
        await _context.CreateAuditLogAsync(logAuditLog, user);
        return Ok();
    }
}
