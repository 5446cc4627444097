/*
 * Serves the quarantine page's endpoints. Each action looks up the signed-in user, runs a
 * page-permission check and an admin check, and returns a 400 with the admin check's message when
 * one is set. The two listing actions build a no-tracking query over file scan log entries whose
 * action is Quarantine. They narrow that query by device group where required, project it through
 * AutoMapper and pass it to the data-table helper. The export action first stores a server task
 * row, then schedules the Excel export to run later under that task's id.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.RateLimiting;
using System.Data;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class QuarantineController : Controller
    {
        /// <summary>
        /// Per-request database context used by every action for the queries and for the server
        /// task insert.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IWebHostEnvironment _hostingEnvironment;
        /// <summary>
        /// Supplies the AutoMapper configuration that ProjectTo uses to turn entity queries into
        /// DTO queries.
        /// </summary>
        private readonly IMapper _mapper;

        public QuarantineController(ValvarelDbContext context, IWebHostEnvironment hostingEnvironment, IMapper mapper)
        {
            _context = context;
            _hostingEnvironment = hostingEnvironment;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Quarantine);
            // sayfa kullanicisinin yetkisi var mi kontrolu
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            // Any non-empty message from the admin check ends the request as a 400 before any data
            // is queried.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // The query is only read and projected, so change tracking is off; it is not run until
            // ExecuteAsync, so the Where clauses added below become part of it.
            var query = _context.FileScanLogEntries.AsNoTracking().Where(x => x.Action == ScanAction.Quarantine);
            var deviceIds = new List<Guid>();
            try
            {
                // Any exception from the partner group lookup becomes a 400 carrying its message.
                deviceIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // Partner group ids, when present, filter the rows for every caller, admins included;
            // only when there are none does the admin/permitted check decide whether the user's
            // own permitted groups limit the rows.
            if (deviceIds != null && deviceIds.Any())
            {
                var deviceGroupExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_context, deviceIds, user.Culture);
                // A null expression leaves the query without a group filter.
                if (deviceGroupExpression != null)
                {
                    query = query.Where(deviceGroupExpression);
                }
            }
            else
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    var deviceGroupExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user.Culture);
                    if (deviceGroupExpression != null)
                    {
                        query = query.Where(deviceGroupExpression);
                    }

                }
            }

            // The controller is passed in with the projected query; the identity selector returns
            // each QuarantineDto unchanged.
            var datatableResult = await DataTableQuery.ExecuteAsync<QuarantineDto, QuarantineDto>(
                        this,
                        query.ProjectTo<QuarantineDto>(_mapper.ConfigurationProvider),
                        x => x);

            return Ok(datatableResult);
        }

        [HttpGet("last30Days")]
        public async Task<IActionResult> GetLast30Days()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Quarantine);
            // sayfa kullanicisinin yetkisi var mi kontrolu
            var userHelperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(userHelperResponse.Message))
            {
                return BadRequest(userHelperResponse.Message);
            }

            var startTime = GeneralVariables.GetThirtyDaysAgo();
            // Only entries detected at or after the thirty-days-ago boundary from GeneralVariables
            // are included.
            var query = _context.FileScanLogEntries.AsNoTracking().Where(x => x.Action == ScanAction.Quarantine && x.DetectedAt >= startTime);
            // Unlike Get, no partner group ids are read here, so only users who are neither admin
            // nor permitted are limited, to their own permitted groups.
            if (!userHelperResponse.IsAdmin && !userHelperResponse.IsPermitted)
            {
                var deviceGroupExpression = ExpressionHelper.FileScanLogEntryCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user.Culture);
                if (deviceGroupExpression != null)
                {
                    query = query.Where(deviceGroupExpression);
                }
            }
            // Rows are projected to ThreatLogDto here rather than QuarantineDto.
            var datatableResult = await DataTableQuery.ExecuteAsync<ThreatLogDto, ThreatLogDto>(
                        this,
                        query.ProjectTo<ThreatLogDto>(_mapper.ConfigurationProvider), x => x);

            return Ok(datatableResult);
        }

        [HttpGet("exportExcel")]
        public async Task<IActionResult> ExportExcell()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Quarantine);
            // sayfa kullanicisinin yetkisi var mi kontrolu
            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }


            var filter = Request.Query["filter"];
            // A missing or empty filter becomes an empty string; otherwise it is lower-cased with
            // the invariant culture, e.g. "Trojan" becomes "trojan".
            filter = string.IsNullOrEmpty(filter) ? string.Empty : filter.ToString().ToLowerInvariant();
            // Only a culture of exactly "en" selects English; any other value, or a null user,
            // gives Turkish.
            var culture = user?.Culture == "en" ? Language.English : Language.Turkish;
            var fileName = ServerTaskHelper.GenerateFileName(culture, Models.DataContracts.ReportType.Quarantine, ReportExportType.Excel, false, 0, "");
            // An empty generated name still gets a task row, stored as Failed with the localized
            // error text, and the export is scheduled either way.
            var defaultTaskStatus = string.IsNullOrEmpty(fileName) ? ServerTaskStatus.Failed : ServerTaskStatus.Started;
            string errorMessage = string.Empty;
            if (string.IsNullOrEmpty(fileName))
            {
                errorMessage = culture == Language.Turkish ? "Görev adı atanmamış" : "Task name not assigned";
            }
            var serverTask = ServerTaskHelper.CreateServerTask(fileName, defaultTaskStatus, ServerTaskType.Report, errorMessage);
            await _context.ServerTasks.AddAsync(serverTask);
            // Saved before scheduling so the task row exists and serverTask.Id is final when the
            // deferred export reads it.
            await _context.SaveChangesAsync();

            var reportRequest = new ReportCreation
            {
                ReportType = Models.DataContracts.ReportType.Quarantine,
                Culture = culture,
            };
            // Admins and permitted users leave GroupIds unset; everyone else passes the ids of
            // their permitted groups.
            if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
            {
                reportRequest.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }

            // The export runs about five seconds later through the workflow scheduler, with the
            // task id, name, report request and filter captured; the action returns 200 without
            // waiting for it.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () => { await Report.ExcelExporter.Export(serverTask.Id, reportRequest, serverTask.Name, filter); }, true);
            return Ok();
        }


    }
}
