/*
 * Manages the server's certificates, each stored as a database row plus a file in the certificates
 * folder named after the row's Id. Every action first builds an AuditLog with the caller's
 * address, checks the caller's permission, and writes that log once the outcome is known. A
 * rejection is logged as Critical, or as Warning for a revoke of an unknown id, and success is
 * logged as Information. Adding, uploading and downloading also accept anonymous callers while no
 * user other than the default remote admin exists, so a first certificate can be installed before
 * any account is set up. Changing which certificate is in use rewrites the app settings through
 * CertificatesHelper and then restarts the agent service at once and the main service three
 * seconds later.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace Valvarel.RemoteAdministrator.Controllers;

[Authorize]
[Route("api/[controller]")]
[EnableRateLimiting("default")]
[ApiExplorerSettings(IgnoreApi = true)]
public class CertificatesController : Controller
{
    #region Constructors

    /// <summary>
    /// The database context, mapper and input-control helper are all supplied by dependency
    /// injection and kept for the controller's lifetime.
    /// </summary>
    public CertificatesController(ValvarelDbContext context, IMapper mapper,
        HandleExceededInputControlHelper inputControlHelper)
    {
        _context = context;
        _mapper = mapper;
        _inputControlHelper = inputControlHelper;
    }

    #endregion

    #region Methods

    [HttpGet]
    public async Task<IActionResult> GetCertificates()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        // Here the Certificates page id goes in the second slot, while the actions that change
        // data pass it in the first.
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Certificates);

        // ProjectTo folds the mapping into the query itself, so the conversion to CertificateDto
        // runs in the database instead of on loaded entities.
        var query = _mapper.ProjectTo<CertificateDto>(_context.Certificates);
        // Paging, sorting and filtering are left to DataTableQuery; the identity selector returns
        // the DTOs unchanged.
        var result = await DataTableQuery.ExecuteAsync(this, query, x => x);
        return Ok(result);
    }

    [AllowAnonymous]
    [HttpPost]
    public async Task<IActionResult> AddCertificate([FromBody] CertificateDto certificateDto)
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Create, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };

        // The user has not been looked up yet, so a model-validation failure is logged without a
        // user.
        if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog);

        // Any user other than the default remote admin counts as set up. Until one exists, the
        // caller is not looked up and no permission check is made.
        var userExist = await _context.Users.AnyAsync(x => x.Name != GeneralVariables.DefaultRemoteAdmin);
        User user = null;

        if (userExist)
        {
            user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);
        }

        // With no real users, an anonymous add is taken only while the table is empty. Once any
        // certificate exists, the request is logged as Critical and answered Ok(true) without
        // changing anything.
        if (!userExist && await _context.Certificates.AnyAsync())
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog);
            return Ok(true);
        }

        if (certificateDto == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var certificate = _mapper.Map<Certificate>(certificateDto);
        // The password is encrypted before GeneratePfxFile receives the entity, so the helper sees
        // the encrypted value. A null password stays null.
        certificate.Password = certificate.Password is not null ? StringEncryptor.Encrypt(certificate.Password, "ENCRYPTION_KEY_PLACEHOLDER") : null;
        certificate.CreationTime = DateTime.UtcNow;
        certificate.Id = Guid.NewGuid();

        // Anonymous callers have no culture, so "en" is used for them.
        var filePath = CertificatesHelper.GeneratePfxFile(certificate,
            user == null ? "en" : user.Culture);
        // A record is saved only if a PFX file was produced. An empty path returns BadRequest
        // without writing any audit entry.
        if (!string.IsNullOrEmpty(filePath))
        {
            await _context.Certificates.AddAsync(certificate);
            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = certificate.Host;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok(true);
        }

        return BadRequest();
    }

    [HttpPut("{id}/edit")]
    public async Task<IActionResult> EditCertificate(Guid id, [FromBody] CertificateDto info)
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Modify, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };
        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid) return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);

        var certificate = await _context.Certificates.FirstOrDefaultAsync(x => x.Id == id);
        if (certificate == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // Description is the only field copied from the request. The host, subject and password of
        // an existing certificate stay as they are.
        certificate.Description = info.Description;
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = certificate.Host;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok(true);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Delete, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);

        var certificate = await _context.Certificates.FirstOrDefaultAsync(x => x.Id == id);
        if (certificate == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var isHttpsEnable = CertificatesHelper.IsHttpsEnable();
        // The app settings are switched off HTTPS only when the deleted certificate is the active
        // one. The services still restart later whenever HTTPS is on.
        if (isHttpsEnable && certificate.IsActive)
            CertificatesHelper.UpdateAppSettings(_context, false, user?.Culture);

        var filePath = Path.Combine(ValvarelWebHost.GetCertificatesPath(), certificate.Id.ToString());
        // File.Delete does not throw when the file is absent, so a record whose file has gone is
        // still removed.
        if (!string.IsNullOrEmpty(filePath)) System.IO.File.Delete(filePath);

        _context.Certificates.Remove(certificate);
        await _context.SaveChangesAsync();

        auditLog.Details = certificate.Host;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        // The restart comes after the record is deleted and the log is written. The main service
        // is handed to the scheduler with a three-second delay instead of being restarted in
        // place.
        if (isHttpsEnable)
        {
            ValvarelServiceHelper.RestartAgentService();
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () => ValvarelServiceHelper.RestartService());
        }

        return Ok(true);
    }

    [AllowAnonymous]
    [HttpGet("{id}/download")]
    public async Task<IActionResult> DownloadCertificate(Guid id)
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Download, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };
        var user = await this.FindAuthenticatedUserAsync(_context);
        // As in AddCertificate, anonymous downloads pass the permission check only while no user
        // other than the default remote admin exists. The user is looked up before that test, so
        // it may be null in the log.
        var userExist = await _context.Users.AnyAsync(x => x.Name != GeneralVariables.DefaultRemoteAdmin);
        if (userExist)
            UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);

        var certificate = await _context.Certificates.FirstOrDefaultAsync(x => x.Id == id);
        if (certificate == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var filePath = System.IO.Path.Combine(ValvarelWebHost.GetCertificatesPath(), id.ToString());
        // A row whose file is missing is rejected the same way as an unknown id.
        if (!System.IO.File.Exists(filePath))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var docByteArray = System.IO.File.ReadAllBytes(filePath);
        const string contentType = "application/octet-stream";
        HttpContext.Response.ContentType = contentType;
        // Exposing Content-Disposition lets browser script read the download file name on a
        // cross-origin request.
        HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
        // The name comes from Description when set, otherwise from Subject. For example, an empty
        // description with subject host01 gives host01.pfx.
        var result = new FileContentResult(docByteArray, contentType)
        {
            FileDownloadName = string.IsNullOrEmpty(certificate.Description) ? $"{certificate.Subject}.pfx" : $"{certificate.Description}.pfx"
        };

        auditLog.Details = certificate.Host;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        return result;
    }

    [HttpGet("{id}/active")]
    public async Task<IActionResult> ActivateCertificate(Guid id)
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Active, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);

        var certificate = await _context.Certificates.FirstOrDefaultAsync(x => x.Id == id);
        // The path is built before the null check, but it depends only on id, so an unknown
        // certificate is still rejected first.
        var filePath = System.IO.Path.Combine(ValvarelWebHost.GetCertificatesPath(),
            $"{id}");

        if (certificate == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // A missing file returns the text fileNotFound, so the client can tell this apart from an
        // unknown id.
        if (!System.IO.File.Exists(filePath))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest("fileNotFound");
        }

        // Only the first active record found is cleared, so a single active certificate is kept
        // when at most one was active before.
        var activatedCertificate = await _context.Certificates.FirstOrDefaultAsync(x => x.IsActive);
        if (activatedCertificate != null) activatedCertificate.IsActive = false;

        certificate.IsActive = true;

        // The settings are written before SaveChangesAsync, and user?.Culture passes null when
        // there is no user.
        CertificatesHelper.UpdateAppSettings(_context, true,
            user?.Culture, certificate);

        await _context.SaveChangesAsync();
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = certificate.Host;
        await _context.CreateAuditLogAsync(auditLog, user);

        // The agent restarts at once, and the main service restart is scheduled three seconds
        // later, after the response has been built.
        ValvarelServiceHelper.RestartAgentService();
        WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () => ValvarelServiceHelper.RestartService());

        return Ok(true);
    }

    [HttpGet("{id}/revoke")]
    public async Task<IActionResult> RevokeCertificate(Guid id)
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Deactivate, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);

        var certificate = await _context.Certificates.FirstOrDefaultAsync(x => x.Id == id);

        if (certificate == null)
        {
            // An unknown id is logged only as Warning here, unlike the Critical used by the other
            // actions.
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var isHttpsEnable = CertificatesHelper.IsHttpsEnable();
        // Unlike Delete, this does not check that the revoked certificate is the one in use.
        // Whenever HTTPS is on, the settings are switched off and both services restart.
        if (isHttpsEnable) CertificatesHelper.UpdateAppSettings(_context, false, user?.Culture);

        certificate.IsActive = false;
        await _context.SaveChangesAsync();

        if (isHttpsEnable)
        {
            ValvarelServiceHelper.RestartAgentService();
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () => ValvarelServiceHelper.RestartService());
        }

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = certificate.Host;
        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok(true);
    }

    [AllowAnonymous]
    [HttpPost]
    [Route("upload")]
    public async Task<IActionResult> Upload()
    {
        var auditLog = new AuditLog
            { AuditLogActionType = AuditLogActionType.Upload, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.Certificate };
        var userExist = await _context.Users.AnyAsync(x => x.Name != GeneralVariables.DefaultRemoteAdmin);
        User user = null;

        if (userExist)
        {
            user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Certificates, PageId.Undefined, auditLog);
        }

        // This is the same rule as in AddCertificate: with no real users, an upload is ignored and
        // answered Ok(true) once any certificate exists.
        if (!userExist && await _context.Certificates.AnyAsync())
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        // Only the first file in the form is read; any others are ignored. A missing file or a
        // zero-length file gives UploadErrorType.Empty.
        var file = Request.Form.Files.Any() ? Request.Form.Files[0] : null;
        if (file is not {Length: > 0})
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Critical;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest(UploadErrorType.Empty);
        }

        // A missing or unparseable isActive field leaves the flag false. For example, "true" or
        // "True" gives true, and "yes" gives false.
        bool.TryParse(Request.Form["isActive"], out var isActive);
        var password = Request.Form["password"];
        // A missing password field becomes an empty string, so IsFileAcceptable always gets a
        // non-null password. Only a non-empty password is encrypted and stored.
        if (string.IsNullOrEmpty(password)) password = string.Empty;

        if (isActive)
        {
            // The earlier active flag is cleared in the tracked context but is only saved if the
            // file is accepted below.
            var activatedCertificate = await _context.Certificates.FirstOrDefaultAsync(x => x.IsActive == isActive);
            if (activatedCertificate != null) activatedCertificate.IsActive = false;
        }

        var certificate = new Certificate
        {
            Description = file.FileName,
            Password = !string.IsNullOrEmpty(password) ? StringEncryptor.Encrypt(password, "ENCRYPTION_KEY_PLACEHOLDER") : null,
            IsActive = isActive
        };

        var filePath = Path.Combine(ValvarelWebHost.GetCertificatesPath(), certificate.Id.ToString());
        // The uploaded bytes are written to disk before validation, because IsFileAcceptable
        // checks the saved file rather than the request stream.
        using (var fileStream = new FileStream(filePath, FileMode.Create)) file.CopyTo(fileStream);

        if (CertificatesHelper.IsFileAcceptable(filePath, password, certificate))
        {
            await _context.Certificates.AddAsync(certificate);
            await _context.SaveChangesAsync();

            auditLog.AuditLogActionType = AuditLogActionType.Upload;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = certificate.Host;
            await _context.CreateAuditLogAsync(auditLog, user);

            // The non-short-circuit & evaluates both flags. Activation in the settings and the
            // service restarts happen only when a real user exists. An anonymous upload marked
            // active is saved as active without touching the settings.
            if (isActive & userExist)
            {
                // The same AuditLog object is changed and written a second time, which records the
                // activation as its own entry after the upload.
                auditLog.AuditLogActionType = AuditLogActionType.Active;
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = certificate.Host;
                await _context.CreateAuditLogAsync(auditLog, user);

                CertificatesHelper.UpdateAppSettings(_context, true, string.Empty, certificate);

                ValvarelServiceHelper.RestartAgentService();
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(3), () => ValvarelServiceHelper.RestartService());
            }

            return Ok(true);
        }

        // A rejected file is removed, so no orphan file is left without a database row.
        if (System.IO.File.Exists(filePath))
            System.IO.File.Delete(filePath);

        return BadRequest(UploadErrorType.Incompatible);
    }

    #endregion

    #region Fields

    /// <summary>
    /// These three fields are set only in the constructor, and every action shares them.
    /// </summary>
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper;

    #endregion
}
