/*
 * Returns a filtered, paged list of audit log entries as DTOs, localized to the caller's culture.
 * The caller must exist, hold the AuditLogs page flag and pass the admin check. The visible rows
 * are then narrowed to a partner-supplied user list when one exists, and otherwise by the caller's
 * admin status and role. The four route filters are applied on top of that, and DataTableQuery
 * pages the rows before they are mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class AuditLogsController : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;

    public AuditLogsController(ValvarelDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }

    /// <summary>
    /// A value of Undefined in any route segment means that filter is not applied.
    /// </summary>
    [HttpGet("{actionType}/{domain}/{severity}/{roleType}")]
    public async Task<IActionResult> GetAll(AuditLogActionType actionType, AuditLogDomain domain, AuditLogSeverity severity, UserRole roleType)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        if (user == null)
        {
            return Unauthorized();
        }
        // SumOfPageId is a flag set, and a caller without the AuditLogs bit gets 403 even as an
        // admin.
        if (!user.SumOfPageId.HasFlag(PageId.AuditLogs))
        {
            return Forbid();
        }

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

        // Any non-empty message from the admin check ends the request with 400 carrying that text.
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            return BadRequest(checkUserAdminResponse.Message);
        }

        var auditLogs = _context.AuditLogs.AsNoTracking();

        List<Guid?> partnerPermittedUserIds = new();
        // Any failure of the partner lookup, including the cast to List<Guid?>, ends the request
        // with 400 and the exception message.
        try
        {
            var tupleIds = await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            partnerPermittedUserIds = (List<Guid?>)tupleIds;
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }

        if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
        {
            // Taken together, the two clauses match every caller whose IsAdmin is false, whatever
            // IsPermitted says, so admins skip this narrowing.
            if ((!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted) ||
                (!checkUserAdminResponse.IsAdmin && checkUserAdminResponse.IsPermitted))
            {
                if (user.Role == UserRole.User)
                {
                    // ToList loads the permitted ids into memory, so Contains can be translated
                    // into an IN list in the log query.
                    var permittedUsers = _context.PermittedUsers
                        .Where(x => x.UserId == user.Id)
                        .Select(x => x.PermittedUserId)
                        .ToList();

                    auditLogs = auditLogs.Where(x => permittedUsers.Contains(x.UserId));
                }
                else
                {
                    auditLogs = auditLogs.Where(x => x.UserId == user.Id);
                }
            }
            // Unless the caller is the default remote admin account, entries written by that
            // account or whose Details equal its name are hidden, and this applies to admins as
            // well.
            if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
            {
                auditLogs = auditLogs.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin) && !x.Details.Equals(GeneralVariables.DefaultRemoteAdmin));
            }
        }
        else
        {
            // When partner ids are present, only their entries are shown, and neither the role
            // filter nor the default-admin filter applies.
            auditLogs = auditLogs.Where(x => partnerPermittedUserIds.Contains(x.UserId));
        }

        // The filters combine with AND. For example, Delete/Undefined/Error/Undefined returns only
        // delete entries of Error severity, across all domains and roles.
        if (actionType != AuditLogActionType.Undefined)
        {
            auditLogs = auditLogs.Where(x => x.AuditLogActionType == actionType);
        }

        if (domain != AuditLogDomain.Undefined)
        {
            auditLogs = auditLogs.Where(x => x.AuditLogDomain == domain);
        }

        if (severity != AuditLogSeverity.Undefined)
        {
            auditLogs = auditLogs.Where(x => x.AuditLogSeverity == severity);
        }

        if (roleType != UserRole.Undefined)
        {
            auditLogs = auditLogs.Where(x => x.Role == roleType);
        }

        var queryResultAuditLog = await DataTableQuery.ExecuteAsync(this, auditLogs.AsNoTracking(), x => x);

        // Only the paged rows are mapped, and the "lang" item passes the caller's culture to the
        // mapping profile. Both row counts are copied over unchanged.
        var queryResult = new DataTableQueryResult<AuditLogDto>(
            _mapper.Map<IEnumerable<AuditLogDto>>(queryResultAuditLog.PagedRows, opt =>
            {
                opt.Items["lang"] = user.Culture;
            }),
            queryResultAuditLog.FilteredRowCount,
            queryResultAuditLog.TotalRowCount
        );

        return Ok(queryResult);
    }
}
