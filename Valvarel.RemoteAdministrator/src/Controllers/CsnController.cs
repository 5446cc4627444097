/*
 * Serves the Csn records over an authorized, rate-limited API: listing them, reading one,
 * submitting a new item for analysis and deleting one. Each action first resolves the signed-in
 * user and checks page permission. Reading one record and deleting go through
 * VisibleCsnProperties, and the list does so when the request carries no partner ids, so users
 * reach only records within their scope. Upload builds a CsnProperty from form fields, stores any
 * attached file locally, posts the record as JSON to the analysis service and, for file items,
 * then sends the file under the id the service returns. The record is saved to the database only
 * after that handoff, and upload and delete write an audit entry for each outcome.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// IgnoreApi keeps these actions out of the generated API description, while the routes stay
    /// reachable under api/Csn.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class CsnController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;

        /// <summary>
        /// Base address of the remote analysis endpoint, computed whenever the controller is
        /// constructed; its trailing slash lets Path.Combine in UploadFile append the id as a last
        /// segment, e.g. ".../AnalizeFromClient/" plus "abc" gives ".../AnalizeFromClient/abc".
        /// </summary>
        private readonly string _uriString = $"{ValvarelWebHost.GetUpdateUrl()}/api/AnalysisFiles/V1/AnalizeFromClient/";

        public CsnController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        /// <summary>
        /// Returns the list in DataTableQuery's paged format; a non-empty message from the admin
        /// check ends the request with 400 before any query runs.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, writePermissionId: PageId.Undefined, sumOfPageId: PageId.Csn);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, currentUser.Id);
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            // Query over every record, kept only when the request carries partner-permitted user
            // ids.
            var mappedQuery = _mapper
                .ProjectTo<CsnPropertyDto>(_context.CsnProperties.Include(x => x.CreatedByUser));
            var partnerPermittedUserIds = new List<Guid?>();
            try
            {
                // Any exception while reading partner ids ends the request with its message as a
                // 400.
                partnerPermittedUserIds = (List<Guid?>?)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // Without partner ids the caller's own visibility scope applies instead.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                mappedQuery = _mapper
                    .ProjectTo<CsnPropertyDto>(VisibleCsnProperties(currentUser, checkUserAdminResponse).Include(x => x.CreatedByUser));

                // Only the default remote admin sees records created by that account; for anyone
                // else they are filtered out by user name.
                if (!currentUser.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                {
                    mappedQuery = mappedQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
                }
            }
            else
            {
                // Partner ids replace the visibility scope entirely: records are kept by creator
                // id against that list, whatever the caller's admin status.
                mappedQuery = mappedQuery.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            var data = await DataTableQuery.ExecuteAsync(this, mappedQuery, x => x, false);

            return Ok(data);
        }

        /// <summary>
        /// The records the list shows the user outside a partner view: all of them to an administrator or a
        /// user with no permitted groups, else those of the partner's permitted users or the user's own.
        /// </summary>
        private IQueryable<CsnProperty> VisibleCsnProperties(User user, UserHelperResponse checkUserAdminResponse)
        {
            if (checkUserAdminResponse.IsAdmin || checkUserAdminResponse.IsPermitted)
                return _context.CsnProperties;

            // Materialized to a list first so EF Core can translate the Contains below into an IN
            // filter; a partner with no permitted users gets an empty list and sees no records.
            var permittedUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
            // Users who are neither admin nor partner see only the records they created
            // themselves.
            return user.Role == UserRole.Partner
                ? _context.CsnProperties.Where(x => permittedUsers.Contains(x.CreatedByUserId))
                : _context.CsnProperties.Where(x => x.CreatedByUserId == user.Id);
        }

        /// <summary>
        /// Returns selected fields of one record, or null data when the id does not exist or lies
        /// outside the caller's scope, so both cases look the same to the client.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetInfoById(Guid id)
        {
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, writePermissionId: PageId.Csn, sumOfPageId: PageId.Undefined);

            var data = await VisibleCsnProperties(currentUser, await UserHelper.CheckUserAdmin(_context, currentUser.Id))
                .Where(x => x.Id == id)
                .Select(x => new
                {
                    x.FileName,
                    x.Email,
                    x.Symptoms,
                    x.Description,
                    x.Source,
                    x.SiteAddress,
                    x.ApplicationName,
                    x.ApplicationGoal,
                    x.WebSiteType,
                    x.AnalysisType
                })
                .FirstOrDefaultAsync();

            return Ok(data);
        }

        [HttpPost]
        [Route("upload")]
        public async Task<IActionResult> UploadFile()
        {
            // The audit entry is built up front so every exit path below can record it with its
            // own severity.
            var auditLog = new AuditLog { AuditLogActionType = AuditLogActionType.Upload, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Csn };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Csn, sumOfPageId: PageId.Undefined, auditLog);

            var fullPath = string.Empty;

            var csnProperty = new CsnProperty();

            try
            {
                // Enum names are parsed case-insensitively; a missing or unknown value throws into
                // the outer catch and ends as UploadFailed with the exception text in the audit
                // details.
                csnProperty.AnalysisType = (AnalysisItemType)Enum.Parse(typeof(AnalysisItemType), Request.Form["analysisItemType"]!, true);
                csnProperty.WebSiteType = (SuspiciousWebSiteType)Enum.Parse(typeof(SuspiciousWebSiteType), Request.Form["suspiciousWebSiteType"]!, true);
                // The id is set before serialization, so the analysis service receives it in the
                // JSON payload.
                csnProperty.Id = Guid.NewGuid();
                csnProperty.Email = Request.Form["email"];
                csnProperty.Description = Request.Form["description"];
                csnProperty.Symptoms = Request.Form["symptoms"];
                csnProperty.Source = Request.Form["source"];
                csnProperty.SiteAddress = Request.Form["siteAddress"];
                csnProperty.ApplicationName = Request.Form["applicationName"];
                csnProperty.ApplicationGoal = Request.Form["applicationGoal"];
                csnProperty.CreationTime = DateTime.UtcNow;
                csnProperty.LastChangeTime = DateTime.UtcNow;
                csnProperty.Status = FileStatus.Undefined;

                // Only the two file analysis types take an attachment; site types go straight to
                // the remote post.
                bool fileType = csnProperty.AnalysisType == AnalysisItemType.SuspiciousFile || csnProperty.AnalysisType == AnalysisItemType.FalseSuspiciousFile;

                if (fileType)
                {
                    // Only the first attached file is used; any others are ignored.
                    var formFile = Request.Form.Files.Any() ? Request.Form.Files[0] : null;

                    if (formFile == null || formFile.Length <= 0)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);

                        return BadRequest(UploadErrorType.Empty);
                    }

                    csnProperty.FileName = formFile.FileName;

                    var filePath = ValvarelWebHost.AnalysisPath();

                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }

                    // Path.GetFileName drops any directory part of the client-supplied name so the
                    // file lands directly in the analysis folder; FileMode.Create overwrites an
                    // existing file of the same name.
                    fullPath = Path.Combine(filePath, Path.GetFileName(csnProperty.FileName));

                    using (FileStream stream = new FileStream(fullPath, FileMode.Create))
                    {
                        formFile.CopyTo(stream);
                    }
                }

                // The whole entity, including the new id and timestamps, becomes the request body.
                var data = JsonConvert.SerializeObject(csnProperty);

                using var client = HttpClientFactory.Create();
                try
                {
                    var content = new StringContent(data, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(_uriString, content);

                    var result = await response.Content.ReadAsStringAsync();

                    // The body is parsed and AnalysisUniqueId read before the status check, so a
                    // body that is not a JSON object throws into the inner catch instead of
                    // reaching the status branch.
                    var resultObj = JObject.Parse(result);

                    var analysisUniqueId = ((JToken)resultObj).SelectToken("AnalysisUniqueId")!.Value<string>();

                    if (response.IsSuccessStatusCode)
                    {
                        if (fileType)
                        {
                            // The file goes to the same endpoint extended by the returned id, as a
                            // second request after the JSON post.
                            var uri = new Uri(Path.Combine(_uriString, analysisUniqueId!));
                            var webClient = new WebClient();
                            var responseBytes = webClient.UploadFile(uri, fullPath);
                            // The service answers with a boolean as text; anything that is not a
                            // boolean literal makes bool.Parse throw into the inner catch.
                            var responseResult = bool.Parse(Encoding.ASCII.GetString(responseBytes));

                            if (!responseResult)
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                                await _context.CreateAuditLogAsync(auditLog, currentUser);

                                return BadRequest(UploadErrorType.UploadFailed);
                            }

                            // The local copy is deleted only after the service confirms with true.
                            System.IO.File.Delete(fullPath);
                        }
                    }
                    else
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, currentUser);

                        return BadRequest(UploadErrorType.UploadFailed);
                    }
                }
                catch (Exception)
                {
                    // Network, parsing and upload errors land here; the audit details name the
                    // site address or, when it is empty, the file name.
                    auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                    auditLog.Details = auditLog.Details = string.IsNullOrEmpty(csnProperty.SiteAddress) ? csnProperty.FileName : csnProperty.SiteAddress;
                    await _context.CreateAuditLogAsync(auditLog, currentUser);

                    // File types and site types each return their own error code; any other
                    // analysis type leaves the catch and the record is still saved below.
                    if (csnProperty.AnalysisType == AnalysisItemType.SuspiciousFile ||
                        csnProperty.AnalysisType == AnalysisItemType.FalseSuspiciousFile)
                    {
                        return BadRequest(UploadErrorType.UploadFailed);
                    }
                    if (csnProperty.AnalysisType == AnalysisItemType.SuspiciousSite ||
                        csnProperty.AnalysisType == AnalysisItemType.FalseSuspiciousSite)
                    {
                        return BadRequest(UploadErrorType.UploadWebsiteFailed);
                    }
                }

                // Reached only when no branch above returned, so the database holds records whose
                // remote handoff did not report an error.
                await _context.CsnProperties.AddAsync(csnProperty);
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Catches failures outside the remote call, such as form parsing, writing the file
                // or the database save, and stores the exception text in the audit entry.
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                auditLog.Details = ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return BadRequest(UploadErrorType.UploadFailed);
            }

            // Success is audited with the site address, or the file name for file items.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = string.IsNullOrEmpty(csnProperty.SiteAddress) ? csnProperty.FileName : csnProperty.SiteAddress;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok(true);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // Lookup goes through the caller's visibility scope, so a record that exists but lies
            // outside it is treated as missing and answered with 400 and an error audit.
            var auditLog = new AuditLog { AuditLogActionType = AuditLogActionType.Delete, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Csn };

            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Csn, sumOfPageId: PageId.Undefined, auditLog);

            var item = await VisibleCsnProperties(currentUser, await UserHelper.CheckUserAdmin(_context, currentUser.Id))
                         .FirstOrDefaultAsync(x => x.Id == id);

            if (null == item)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, currentUser);

                return BadRequest();
            }

            _context.CsnProperties.Remove(item);

            await _context.SaveChangesAsync();

            // Details come from the entity already loaded, so they are still available after the
            // delete has been saved.
            auditLog.Details = string.IsNullOrEmpty(item.SiteAddress) ? item.FileName : item.SiteAddress;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok();
        }
    }
}
