/*
 * Holds TasksController actions that email a message the client supplies, check whether a device
 * still has pending screenshot or risk-status agent tasks, queue a graphical report as a server
 * task, delete a stored report file together with its server task, and upload a report file to a
 * remote analysis service reached through the update URL. Most actions load the authenticated user
 * from the shared _context and run a UserHelper check before touching data. The two POST actions
 * that take a body first validate ModelState and pass invalid input to _inputControlHelper, along
 * with an AuditLog that carries the caller's IP. RemoveReport and ShareExceptionLogsWithCSN both
 * find a report file by combining the app-data reports path with ServerTask.Name.
 */
using weltaRel.ExceptionHandler;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class TasksController : Controller
    {
        [HttpPost]
        [Route("sendMobileLinkViaMail")]
        public async Task<IActionResult> SendMobileLinkViaMail([FromBody] ReceiverInformation receiverInformation)
        {
            // The mail settings row is only checked for presence, and its value is not read here.
            // If the row is missing, the action returns 404 with the key "missingMailInformation"
            // before any user or model validation runs.
            var mailInformation = await _context.Settings.FirstOrDefaultAsync(x => x.Key == "MailInformation");
            if (mailInformation == null)
            {
                return NotFound("missingMailInformation");
            }

            var authenticatedUser = await this.FindAuthenticatedUserAsync(_context);
            var auditLog = new AuditLog
            {
                HostAddress = this.GetRemoteIpAddressInt()
            };

            // Validation runs after the user is loaded, so the input-control handler can record
            // the audit log against that user.
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, authenticatedUser);
            }

            UserHelper.CheckUser(_context, authenticatedUser);

            // The result stays false when MailTo is null or empty, so the caller gets Ok(false)
            // rather than an error. Otherwise it is whatever MailSender.SendAsync returns, passing
            // the user's culture or null.
            var result = false;
            if (!string.IsNullOrEmpty(receiverInformation?.MailTo))
            {
                result = await MailSender.SendAsync(receiverInformation.MailTo, receiverInformation.MailSubject, receiverInformation.MailContent, receiverInformation.CcList, receiverInformation.BccList, authenticatedUser?.Culture);
            }

            return Ok(result);
        }

        [HttpGet("{deviceId}/getSsnStatus/{taskType}")]
        public async Task<IActionResult> GetStatusOfSsn(Guid deviceId, AgentTaskType taskType)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);
            // Only a mobile-agent profile for this device counts. Without one, the action answers
            // 404.
            var profile = await _context.Agents.Where(x => x.DeviceId == deviceId && x.Type == AgentType.MobileAgent).FirstOrDefaultAsync();
            if (profile == null)
            {
                return NotFound();
            }

            // This loads every task of both screenshot types with their subtasks, whatever
            // taskType is. An empty list gives 404.
            var taskList = await _context.AgentTasks.Include(x => x.Subtasks).Where(x => x.Type == AgentTaskType.DeviceScreenshot || x.Type == AgentTaskType.HomeScreenScreenshots).ToListAsync();
            if (taskList == null || !taskList.Any())
            {
                return NotFound();
            }

            foreach (var task in taskList)
            {
                // A subtask of this agent in the Started or Queued state means a screenshot is
                // still in progress, which is answered with an empty 200. Otherwise the requested
                // taskType is echoed back, so clients tell the two cases apart by the body.
                if (task.Subtasks.Any(x => x.AgentId == profile.Id && (x.State == AgentTaskState.Started || x.State == AgentTaskState.Queued)))
                {
                    return Ok();
                }
            }

            return Ok(taskType);
        }

        [HttpPost, Route("{reportType}/createGraphicalReport")]
        public async Task<IActionResult> CreateGraphicalReport(ReportType reportType, [FromBody] CustomReportDto customReportDto)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            var auditLog = new AuditLog() { HostAddress = this.GetRemoteIpAddressInt() };

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Reports);

            // A missing selection becomes an empty list, so the Any() checks below treat it as no
            // groups selected.
            customReportDto.SelectedGroups ??= [];
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, customReportDto?.SelectedGroups, null);

            // graphicalReportType is read from the query string, not from the route or body, and
            // ParseInt(...).Value is used directly.
            var graphicalReportType = (GraphicalReportType)ObjectParser.ParseInt(Request.Query["graphicalReportType"].ToString()).Value;
            var serverTask = await TaskHelper.GetServerTaskValue(_context, user, reportType, customReportDto.SelectedGroups.Any(), customReportDto.ReportExportType, false, graphicalReportType);

            var report = new ReportCreation(serverTask, reportType, customReportDto, graphicalReportType);
            // With no groups selected, a user limited to permitted groups gets a report covering
            // all of them. For example, selection [] with permitted groups {A, B} gives GroupIds
            // [A, B]. A user with no permitted groups keeps the empty list.
            if (!customReportDto.SelectedGroups.Any() && user.PermittedGroups.Any())
            {
                report.GroupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();
            }
            else
            {
                report.GroupIds = customReportDto.SelectedGroups;
            }

            await TaskHelper.CreateReport(report, user, "");

            return Ok();
        }

        [HttpDelete("{id}/RemoveReport")]
        public async Task<IActionResult> RemoveReport(Guid id)
        {
            // The audit entry is built up front so that both the missing-task path and the success
            // path log a Reports/Delete action with the caller's IP. Each path sets its own
            // severity.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Reports
            };

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Reports, PageId.Undefined, auditLog);

            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (serverTask == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            try
            {
                // A missing file is not treated as an error, and the server task row is still
                // removed.
                if (System.IO.File.Exists(System.IO.Path.Combine(ValvarelWebHost.GetReportsPathUnderAppData(), serverTask.Name)))
                {
                    System.IO.File.Delete(System.IO.Path.Combine(ValvarelWebHost.GetReportsPathUnderAppData(), serverTask.Name));
                }

                // The row is removed only after the file delete. A failing delete therefore leaves
                // the row in place and falls into the catch.
                _context.ServerTasks.Remove(serverTask);
                await _context.SaveChangesAsync();

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = serverTask.Name;
                await _context.CreateAuditLogAsync(auditLog, user);
                return Ok();
            }
            catch (Exception ex)
            {
                // The "FileIsUsing" key is returned only for file-system exceptions on reports
                // whose ErrorMessage contains "Mail".
                if (ex.Source.Equals("System.IO.FileSystem") && !string.IsNullOrEmpty(serverTask.ErrorMessage) && serverTask.ErrorMessage.Contains("Mail"))
                {
                    //bu rapordaki dosya başka bir işlemde kullanılıyor olabilir.
                    return BadRequest("FileIsUsing");
                }

                // Any other failure returns the exception message in the user's language.
                return BadRequest(ExceptionHandler.GetExceptionMessage(ex, user.Culture.GetLanguageEnum()));
            }
        }

        [HttpPost, Route("{id}/shareExceptionLogsWithCSN")]
        public async Task<IActionResult> ShareExceptionLogsWithCSN(Guid id)
        {
            // The same base URI is reused below, with the returned id appended, as the file upload
            // destination.
            string uriString = ValvarelWebHost.GetUpdateUrl() + "/api/AnalysisFiles/V1/AnalizeFromClient/";

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUser(_context, user);

            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == id);
            if (serverTask == null)
            {
                return BadRequest();
            }

            var license = await _context.Licenses.FirstOrDefaultAsync();

            // The metadata gets a fresh Id and UTC times. Its description ends with the first
            // license key found, or with nothing after the prefix if there is no license row.
            var csnProperty = new CsnProperty();
            csnProperty.AnalysisType = AnalysisItemType.ExceptionLog;
            csnProperty.Id = Guid.NewGuid();
            csnProperty.CreationTime = DateTime.UtcNow;
            csnProperty.LastChangeTime = DateTime.UtcNow;
            csnProperty.Description = "Remote exception log for license: " + license?.LicenseKey;

            var progressString = JsonConvert.SerializeObject(csnProperty);

            using (var client = HttpClientFactory.Create())
            {
                try
                {
                    var jsonString = progressString;
                    var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                    // The upload takes two steps. First the JSON metadata is posted, and the
                    // response must carry an AnalysisUniqueId token that names where the file is
                    // then uploaded.
                    var response = await client.PostAsync(uriString, content);

                    // The body is parsed before IsSuccessStatusCode is checked. An error response
                    // without JSON containing that token throws, lands in the catch, and returns
                    // false.
                    var result = await response.Content.ReadAsStringAsync();
                    var parameters = JObject.Parse(result);
                    var uniqueId = parameters.SelectToken("AnalysisUniqueId").Value<string>();
                    var filePathWithFilename = System.IO.Path.Combine(ValvarelWebHost.GetReportsPathUnderAppData(), serverTask.Name);
                    if (response.IsSuccessStatusCode)
                    {
                        var destination = new Uri(System.IO.Path.Combine(uriString, uniqueId));

                        var uploadClient = new WebClient();
                        var uploadResponse = uploadClient.UploadFile(destination, filePathWithFilename);
                        // The upload response bytes are read as ASCII and parsed as a boolean.
                        // Text other than true or false throws and is caught as a failure.
                        var isUploaded = bool.Parse(Encoding.ASCII.GetString(uploadResponse));
                        if (!isUploaded)
                        {
                            return Ok(false);
                        }
                    }
                    else
                    {
                        return Ok(false);
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is computed and discarded, so callers only ever see
                    // Ok(false) on failure. Ok(true) comes only after the upload reports true.
                    _ = ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                    return Ok(false);
                }
            }

            return Ok(true);
        }

        [HttpGet("{deviceId}/{deviceRiskStatusType}/checkIfThereIsATask")]
        public async Task<IActionResult> CheckIfThereIsATask(Guid deviceId, DeviceRiskStatus deviceRiskStatusType)
        {
            // Only the two risk-status values mapped below have a matching agent task type. Any
            // other value stays Undefined and answers false without querying.
            var type = AgentTaskType.Undefined;
            switch (deviceRiskStatusType)
            {
                case DeviceRiskStatus.IsPersonalFirewallActive:
                    type = AgentTaskType.FirewallStatus;
                    break;
                case DeviceRiskStatus.AndroidUpdateStatus:
                    type = AgentTaskType.CheckAndroidVersion;
                    break;
            }

            if (type != AgentTaskType.Undefined)
            {
                // This returns whether the device has a subtask of the mapped type in the Started
                // state. Ordering by QueuedTime picks the newest one, but only its existence is
                // used.
                var relativeTask = await _context.AgentSubtasks.Include(x => x.Agent).Where(x => x.Type == type && x.Agent.DeviceId == deviceId && (x.State == AgentTaskState.Started || x.State == AgentTaskState.Started)).OrderByDescending(x => x.QueuedTime).FirstOrDefaultAsync();
                return Ok(relativeTask != null);
            }

            return Ok(false);
        }

        public static bool CheckUserDynamicGroup(ValvarelDbContext _context, User user, Guid deviceId)
        {
            // The query is only composed here, from the user's permitted group ids and culture.
            // Calling Contains on the IQueryable lets EF Core run the device visibility test as a
            // single database query.
            var deviceIdsUserCanSee = _context.Devices.AsNoTracking().Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture)).Select(x => x.Id);
            return deviceIdsUserCanSee.Contains(deviceId);
        }
    }
}
