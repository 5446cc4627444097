using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class ValvarelApiController : Controller
{
    #region API Methods

    /// <summary>
    /// Creating and scheduling a custom report
    /// </summary>
    /// <param name="reportDto"></param>
    /// <response code="200">New custom report is created. Returns a new report identifier.</response>
    /// <response code="400">Fields are not correctly filled.</response>
    [HttpPost, Route("server-tasks")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(ApiServerTask))]
    [ProducesResponseType(StatusCodes.Status400BadRequest, Type = typeof(ApiResponse<string>))]
    public async Task<IActionResult> CreateCustomReport([FromBody] CustomReportDto reportDto)
    {
        // Blocked callers are turned away before any audit log is made or any key lookup is done.
        if (await CheckIpIsBlockedAsync())
            return Forbid();

        var auditLog = CreateAuditLog();

        var apiKeyDto = await GetApiKeyDto();
        var userId = apiKeyDto.CreatedByUserId;

        // An empty creator id means no API key matched, so the request stops here and no audit
        // entry is written.
        if (userId == Guid.Empty)
            return BadRequest(new ApiResponse<string>("API Key not found."));

        // Every failed validation writes an error audit entry before it returns, so rejected calls
        // are logged under the key.
        if (reportDto == null)
        {
            await AuditLogError(auditLog, apiKeyDto.Key);

            return BadRequest(new ApiResponse<string>("Given informations are not valid."));
        }

        if (reportDto.ReportTypes.Count == 0)
        {
            await AuditLogError(auditLog, apiKeyDto.Key);

            return BadRequest(new ApiResponse<string>("Report type must be selected."));
        }

        // Column info applies only to a single report, so more than one report type with column
        // info is rejected.
        if (reportDto.ReportTypes.Count > 1 && reportDto.ReportColumnsInfo != null)
        {
            await AuditLogError(auditLog, apiKeyDto.Key);

            return BadRequest(new ApiResponse<string>("Report columns can only be used for a single report."));
        }

        // Each accepted report type is OR-ed into this flag value, so it starts at zero and gains
        // one bit per type that passes validation.
        ReportTypeFlag reportType = 0;

        // This is true if any device or any group is given. Only then may a ZeusPanda report run,
        // because it needs a target.
        var isNotOfGraphicalReport = reportDto.DeviceIds.Any() || reportDto.SelectedGroups.Any();

        foreach (var type in reportDto.ReportTypes)
        {
            // Zero and negative values are rejected, and so are the two types this endpoint may
            // not be asked for directly.
            if (type is <= 0 or ReportType.Custom or ReportType.LastConnection)
            {
                await AuditLogError(auditLog, apiKeyDto.Key);

                return BadRequest(new ApiResponse<string>("Report type should be assigned on this process."));
            }

            if (type == ReportType.DevicesThatInstalledSpecificApp && reportDto.InstalledApplication == null)
            {
                await AuditLogError(auditLog, apiKeyDto.Key);
                return BadRequest(new ApiResponse<string>("Appname not entered."));
            }

            if (type == ReportType.Threats && reportDto.SelectedThreats.Count == 0)
            {
                await AuditLogError(auditLog, apiKeyDto.Key);
                return BadRequest(new ApiResponse<string>("Selected threat value must be entered."));
            }

            if (!isNotOfGraphicalReport && type == ReportType.ZeusPanda)
            {
                await AuditLogError(auditLog, apiKeyDto.Key);
                return BadRequest(new ApiResponse<string>("The task could not be run because there are no devices or groups assigned to the scheduled task."));
            }

            // When groups are selected, none of the listed report types may be requested. One of
            // them in the list fails the whole request.
            if (reportDto.SelectedGroups.Any() && type is
                ReportType.MalwareProtectionInformation or
                ReportType.EMailProtection or
                ReportType.PuaInformation or
                ReportType.GetMalwareAnalysis or
                ReportType.GetLiveAnalysis or
                ReportType.GmbShare or
                ReportType.Threats or
                ReportType.ThreatReport or
                ReportType.ThreatsGraphicalReport or
                ReportType.ThreatSummary
               )
            {
                await AuditLogError(auditLog, apiKeyDto.Key);
                return BadRequest(new ApiResponse<string>("Group-based reporting not currently possible."));
            }

            reportType |= type.GetReportTypeFlag();
        }

        // Values below Html are rejected, and so are the Chamelheon and Xml export types.
        if (reportDto.ReportExportType is < ReportExportType.Html or ReportExportType.Chamelheon or ReportExportType.Xml)
        {
            await AuditLogError(auditLog, apiKeyDto.Key);

            return BadRequest(new ApiResponse<string>("Report Export type should be selected."));
        }

        // Several types are stored under the custom report identifier, while a single type is
        // rebuilt from its accumulated flag.
        var reportTypesEnum = reportDto.ReportTypes.Count > 1
            ? ReportType.Custom
            : reportType.GetReportType();

        var fileName = ServerTaskHelper.GenerateFileName(culture: Language.Turkish,
            reportType: reportTypesEnum,
            exportReportType: reportDto.ReportExportType,
            isSelectedGroups: reportDto.SelectedGroups.Any(),
            graphicalReport: GraphicalReportType.Undefined,
            reportTemplateName: string.Empty);

        var serverTask = ServerTaskHelper.CreateServerTask(name: fileName,
            serverTaskStatus: ServerTaskStatus.Waiting,
            serverTaskType: ServerTaskType.WebApiJob,
            errorMessage: string.Empty,
            userId: userId);

        // The server task is saved before the custom reports are built, so that serverTask.Id is
        // set when they reference it.
        await _context.ServerTasks.AddAsync(serverTask);
        
        await _context.SaveChangesAsync();

#if CUSTOM_REPORTS_OTHER_DESIGN
        var customReports = new List<CustomReport>();

        reportDto.ReportTypes.ForEach(reportType =>
        {
            customReports.Add(new CustomReport
            {
                ServerTaskId = serverTask.Id,
                Report = new Report { ReportType = reportType },
            });
        });

        // Only InstalledApplication reports carry parameters. The app info is looked up by id and
        // stays null if no id is given.
        reportDto.ReportTypes.ForEach(reportType =>
        {
            _context.CustomReports.Add(new CustomReport
            {
                ServerTaskId = serverTask.Id,
                Report = new Report { ReportType = reportType },
                ReportParameters = reportType == ReportType.DevicesThatInstalledSpecificApp
                    ? new ReportParameters
                    {
                        AppInfo = reportDto.InstalledApplication != null && !reportDto.InstalledApplication.Value.IsNullOrEmpty()
                            ? _context.InstalledApplicationInfos.FirstOrDefault(x => x.Id == reportDto.InstalledApplication)
                            : null
                    }
                    : null,
                GroupId = null,
                OrganizationId = null
            });
        });

#endif
        var apiServerTask = _mapper.Map<ApiServerTask>(serverTask);

        await AuditLogInformation(auditLog, apiKeyDto.Key, "POST", "ServerTasks");

        return Ok(new ApiResponse<ApiServerTask>(apiServerTask));
    }
    #endregion
}
