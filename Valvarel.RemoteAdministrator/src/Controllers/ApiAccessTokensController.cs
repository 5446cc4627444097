/*
 * Creates, lists, reads, updates and deletes API access tokens in
 * ValvarelDbContext.ApiAccessTokens, and the read actions return AutoMapper DTOs rather than
 * entities. The three write actions build an AuditLog first and pass it to both the input check
 * and the permission check. When a write action succeeds or fails to find its token, it sets the
 * log's severity and saves the log through CreateAuditLogAsync before returning. New token strings
 * come from GenerateRandomString and are redrawn until no stored token matches.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Every action here loads the calling user and checks rights on PageId.ApiCredentials before
/// reading or changing tokens.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class ApiAccessTokensController : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;
    private readonly HandleExceededInputControlHelper _inputControlHelper;

    public ApiAccessTokensController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
    {
        _context = context;
        _mapper = mapper;
        _inputControlHelper = inputControlHelper;
    }

    [HttpGet]
    public async Task<IActionResult> GetTokens()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ApiCredentials);

        // ProjectTo puts the DTO mapping into the database query, so DataTableQuery.ExecuteAsync
        // pages and counts the projected rows, and the identity selector passes them through
        // unchanged.
        var query = _mapper.ProjectTo<ApiAccessTokenDto>(_context.ApiAccessTokens);

        var queryResult = await DataTableQuery.ExecuteAsync(this, query, x => x);

        return Ok(queryResult);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetToken(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ApiCredentials);

        var token = await _context.ApiAccessTokens.FirstOrDefaultAsync(x => x.Id == id);
        // AutoMapper maps a missing entity to null, which is why the not-found check tests the DTO
        // after mapping.
        var apiAccessTokenDto = _mapper.Map<ApiAccessTokenDto>(token);

        if (apiAccessTokenDto == null)
            return NotFound();

        return Ok(apiAccessTokenDto);
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> PutToken(Guid id, [FromBody] ApiAccessTokenDto apiAccessTokenDto)
    {
        var auditLog = new AuditLog { AuditLogActionType = AuditLogActionType.Modify, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ApiCredential };
        var user = await this.FindAuthenticatedUserAsync(_context);
        
        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);

        UserHelper.CheckUserPermission(_context, user, PageId.ApiCredentials, PageId.Undefined, auditLog);

        // The route id must match the body's Id. A mismatch is logged as an error with no details
        // and is rejected before any lookup.
        if (id != apiAccessTokenDto.Id)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        var apiAccessToken = await _context.ApiAccessTokens.FirstOrDefaultAsync(x => x.Id == id);

        if (apiAccessToken == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            auditLog.Details = apiAccessTokenDto.Name;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }

        // Details becomes "old|new", so renaming "Backup" to "Nightly" logs "Backup|Nightly".
        // Using += on the still-null Details just yields the concatenation.
        auditLog.Details += apiAccessToken.Name + "|" + apiAccessTokenDto.Name;
        // Only Name and ExpirationTime are taken from the body, and the stored token string, Id
        // and creator stay unchanged.
        apiAccessToken.Name = apiAccessTokenDto.Name;
        apiAccessToken.ExpirationTime = apiAccessTokenDto.ExpirationTime;
        // Marking the entry Modified makes SaveChangesAsync write every column of the row, not
        // only the two that changed.
        _context.Entry(apiAccessToken).State = EntityState.Modified;
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> PostToken([FromBody] ApiAccessTokenDto apiAccessTokenDto)
    {
        var auditLog = new AuditLog { AuditLogActionType = AuditLogActionType.Create, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ApiCredential };
        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid)
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ApiCredentials, auditLog);
        
        var key = string.Empty;

        // The loop draws GenerateToken(32) and repeats while any stored row already holds the same
        // value, which costs one database query per attempt.
        do
        {
            key = GenerateRandomString.GenerateToken(32);
        }
        while (TokenExists(key));

        // Any Id in the body is ignored. The server assigns a fresh Guid and records the caller as
        // the creator.
        var token = new ApiAccessToken
        {
            Name = apiAccessTokenDto.Name,
            ExpirationTime = apiAccessTokenDto.ExpirationTime,
            Id = Guid.NewGuid(),
            CreatedByUserId = user.Id,
            Token = key
        };

        await _context.ApiAccessTokens.AddAsync(token);

        await _context.SaveChangesAsync();

        // The success entry is written only after SaveChangesAsync returns, so a failed insert
        // leaves no Information log.
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = token.Name;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteToken(Guid id)
    {
        var auditLog = new AuditLog { AuditLogActionType = AuditLogActionType.Delete, HostAddress = this.GetRemoteIpAddressInt(), AuditLogDomain = AuditLogDomain.ApiCredential };
        var user = await this.FindAuthenticatedUserAsync(_context);
        
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.ApiCredentials, auditLog);

        var token = await _context.ApiAccessTokens.FirstOrDefaultAsync(x => x.Id == id);

        // An unknown id is logged as an error with empty details and answered with 404, whereas
        // PutToken answers an unknown id with 400.
        if (token == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        _context.ApiAccessTokens.Remove(token);
        await _context.SaveChangesAsync();

        // The name is read from the entity that is already loaded, which keeps its values after
        // the removal is saved.
        auditLog.Details = token.Name;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok();
    }

    /// <summary>
    /// This synchronous existence check is used by the key-generation loop in PostToken.
    /// </summary>
    private bool TokenExists(string token) => _context.ApiAccessTokens.Any(e => e.Token == token);
}
