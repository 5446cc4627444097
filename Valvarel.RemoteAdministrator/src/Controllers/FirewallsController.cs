/*
 * Serves the HTTP API for firewall rules (PFRules): listing, reading, creating, updating,
 * reordering, toggling and deleting them, each rule linked to devices and groups through entry
 * rows. Every action first resolves the authenticated user and runs UserHelper permission checks.
 * Each write action builds an AuditLog up front so that every exit path, failed or successful, can
 * record it with a severity. Rules carry an Ordinal position, and create, update, swap and delete
 * shift the Ordinals of neighbouring rules so that the sequence keeps its order without
 * duplicates.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Every action needs an authenticated caller and is throttled by the "default" rate-limiting
/// policy. The controller is kept out of API explorer output, and its routes sit under
/// api/Firewalls.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class FirewallsController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper) : Controller
{
    /// <summary>
    /// The database context is injected per request, and all queries and changes below go through
    /// it. Each write action ends with one SaveChangesAsync that commits everything it has tracked
    /// up to that point.
    /// </summary>
    private readonly ValvarelDbContext _context = context;
    private readonly IMapper _mapper = mapper;
    /// <summary>
    /// Takes over the response and audit logging when model validation fails in create or update.
    /// </summary>
    private readonly HandleExceededInputControlHelper _inputControlHelper = inputControlHelper;

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Resolves the calling user before any query, because the filters below depend on the
        // user's role, permitted groups and name.
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Firewall);

        // Built as an IQueryable so that the Where filters added below are composed into one
        // database query and run only when the result is finally executed.
        var pfrules = _context.PFRules.Include(x => x.DevicePFRuleEntries).Include(x => x.GroupPFRuleEntries).AsQueryable();

        var partnerPermittedUserIds = new List<Guid?>();
        var partnerPermittedGroupIds = new List<Guid>();

        try
        {
            // Partner-scoped user and group ids come from the request. Any exception here becomes
            // a 400 carrying the exception message instead of an error response.
            var ids = await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            partnerPermittedUserIds = ids?.ToList();

            var groupIds = await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            partnerPermittedGroupIds = groupIds?.ToList();
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }

        // With no partner user ids, the filter depends on the caller. Administrators and users
        // with no permitted groups get no filter and see every rule.
        if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
        {
            if (user.Role != UserRole.Administrator && user.PermittedGroups.Count != 0)
            {
                var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();

                if (groupIds.Any())
                {
                    // Keeps rules assigned to one of the caller's groups, plus rules with no group
                    // or device entries at all, which are treated as global. A rule bound only to
                    // devices, with no group entry, is excluded.
                    pfrules = pfrules.Where(x =>
                        x.GroupPFRuleEntries.Any(y => groupIds.Contains(y.GroupId)) ||
                        x.GroupPFRuleEntries.Count == 0 && x.DevicePFRuleEntries.Count == 0);
                }
                else if (user.Role == UserRole.Partner)
                {
                    var permittedUsers = _context.PermittedUsers
                        .Where(x => x.UserId == user.Id)
                        .Select(x => x.PermittedUserId).ToList();

                    pfrules = pfrules.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                }
                else
                {
                    pfrules = pfrules.Where(x =>
                        x.CreatedByUserId == user.Id);
                }
            }
        }
        else
        if (partnerPermittedGroupIds != null && partnerPermittedGroupIds.Any())
        {
            // Partner scope limited by groups uses the same rule as above: a matching group entry,
            // or no entries at all.
            pfrules = pfrules.Where(x =>
                x.GroupPFRuleEntries.Any(y => partnerPermittedGroupIds.Contains(y.GroupId)) ||
                x.GroupPFRuleEntries.Count == 0 && x.DevicePFRuleEntries.Count == 0);
        }
        else
        {
            // Partner scope without groups keeps only rules created by the permitted users.
            pfrules = pfrules.Where(x =>
                partnerPermittedUserIds.Contains(x.CreatedByUserId));
        }

        // ProjectTo maps to the DTO inside the query, so the UserName filter below is translated
        // into the database query rather than applied in memory.
        var pfBaseQuery = pfrules
            .ProjectTo<PFRuleResponseDto>(_mapper.ConfigurationProvider);

        // Rules belonging to the DefaultRemoteAdmin account are hidden from every caller except
        // that account itself.
        if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
            pfBaseQuery = pfBaseQuery.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));

        // The projected query goes to DataTableQuery with an identity selector, so the response
        // contains PFRuleResponseDto rows unchanged.
        var env = await DataTableQuery.ExecuteAsync<PFRuleResponseDto, PFRuleResponseDto>(this, pfBaseQuery, x => x);

        return Ok(env);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(Guid id)
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Firewall);

        // Loads both entry collections so that the mapped PFRuleDto can include the rule's device
        // and group assignments.
        var pfRule = await _context.PFRules
            .Include(x => x.DevicePFRuleEntries)
            .Include(x => x.GroupPFRuleEntries)
            .FirstOrDefaultAsync(x => x.Id == id);

        if (pfRule is null)
        {
            return NotFound();
        }

        var pfRuleDto = _mapper.Map<PFRuleDto>(pfRule);

        return Ok(pfRuleDto);
    }

    [HttpPost]
    public async Task<IActionResult> CreatePFRule(
        [FromBody] PFRuleDto pfRuleDto)
    {
        // Details takes the rule name from the request body, so failed attempts are logged under
        // the name the client submitted.
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Create,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Firewall,
            Details = pfRuleDto.Name,
        };

        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid)
        {
            // On invalid input, the helper builds the response and handles the audit log. Nothing
            // is saved to the rules table.
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        // A non-empty Message from CheckUserAdmin means the user may not proceed. The attempt is
        // logged as Information and the message is returned as a 400.
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest(checkUserAdminResponse.Message);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.Firewall, PageId.Undefined, auditLog);

        // Checks that the caller may use the selected devices and then the selected groups. Here
        // no audit log is passed, unlike in UpdatePFRule.
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, pfRuleDto?.SelectedDevices);
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, pfRuleDto?.SelectedGroups, isDevice: false);

        // Rules created through this endpoint are always marked Local, whatever the client sent.
        pfRuleDto.PFRuleAddingType = PFRuleAddingType.Local;

        #region Calculating Ordinals

        // An Ordinal of 0 means "append". For example, with rules at 1, 2 and 5 the new rule gets
        // 6, and in an empty table it gets 1.
        if (pfRuleDto.Ordinal == 0)
        {
            var topOrdinalRule = _context.PFRules.OrderByDescending(x => x.Ordinal).FirstOrDefault();

            if (topOrdinalRule == null)
            {
                pfRuleDto.Ordinal = 1;
            }
            else
            {
                pfRuleDto.Ordinal = topOrdinalRule.Ordinal + 1;
            }
        }
        else
        {
            // A non-zero Ordinal inserts at that position. If a rule already holds it, that rule
            // and every rule above it move up one: inserting at 2 into 1,2,3 turns 2 and 3 into 3
            // and 4. If the position is free, the value is used as given and nothing shifts.
            var currentPFRule = _context.PFRules.FirstOrDefault(x => x.Ordinal.Equals(pfRuleDto.Ordinal));

            if (currentPFRule != null)
            {
                var pfRules = _context.PFRules.Where(x => x.Ordinal >= currentPFRule.Ordinal);
                foreach (var p in pfRules)
                {
                    p.Ordinal += 1;
                }
            }
        }

        #endregion

        // The Id is assigned before any entries are built, because each entry's PFRuleId reads
        // pfRule.Id. New rules always start active.
        var pfRule = _mapper.Map<PFRule>(pfRuleDto);
        pfRule.Id = Guid.NewGuid();
        pfRule.IsActive = true;

        await _context.PFRules.AddAsync(pfRule);

        if (pfRuleDto.SelectedDevices != null && pfRuleDto.SelectedDevices.Any())
        {
            // Select is lazy, but AddRangeAsync enumerates it at once, so the entries are created
            // here with the Id that was just assigned.
            var entry = pfRuleDto.SelectedDevices.Select(x => new DevicePFRuleEntry
            {
                DeviceId = x,
                PFRuleId = pfRule.Id
            });

            await _context.DevicePFRuleEntries.AddRangeAsync(entry);
        }

        if (pfRuleDto.SelectedGroups != null && pfRuleDto.SelectedGroups.Any())
        {
            var entry = pfRuleDto.SelectedGroups.Select(x => new GroupPFRuleEntry
            {
                GroupId = x,
                PFRuleId = pfRule.Id
            });

            await _context.GroupPFRuleEntries.AddRangeAsync(entry);
        }

        // A caller who is neither admin nor permitted and who selected no devices or groups gets
        // the rule bound to all of their permitted groups, so the rule is never stored unassigned
        // for such users.
        if (!checkUserAdminResponse.IsAdmin &&
            !checkUserAdminResponse.IsPermitted &&
            !pfRuleDto.SelectedGroups.Any() &&
            !pfRuleDto.SelectedDevices.Any())
        {
            pfRuleDto.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();

            var entry = pfRuleDto.SelectedGroups.Select(x => new GroupPFRuleEntry
            {
                GroupId = x,
                PFRuleId = pfRule.Id
            });

            await _context.GroupPFRuleEntries.AddRangeAsync(entry);
        }

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;

        await _context.CreateAuditLogAsync(auditLog, user);

        // One save commits the ordinal shifts, the new rule and its entries together.
        await _context.SaveChangesAsync();

        return NoContent();
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdatePFRule(Guid id,
        [FromBody] PFRuleDto pfRuleDto)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Modify,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Firewall,
            Details = pfRuleDto.Name,
        };

        // Update runs its checks in order: validation, admin check, page permission, device and
        // group permission, id match, existence, then ownership. Each failure after validation is
        // written to the audit log before returning.
        var user = await this.FindAuthenticatedUserAsync(_context);

        if (!ModelState.IsValid)
        {
            return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
        }

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest(checkUserAdminResponse.Message);
        }

        UserHelper.CheckUserPermission(_context, user, PageId.Firewall, PageId.Undefined, auditLog);

        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, pfRuleDto?.SelectedDevices);
        await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, pfRuleDto?.SelectedGroups, isDevice: false);

        // The route id must match the body's Id, so the body cannot redirect the update to a
        // different rule.
        if (id != pfRuleDto.Id)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest();
        }

        var pfRule = await _context.PFRules
            .Include(x => x.DevicePFRuleEntries)
            .Include(x => x.GroupPFRuleEntries)
            .FirstOrDefaultAsync(x => x.Id == id);

        if (pfRule is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;

            await _context.CreateAuditLogAsync(auditLog, user);

            return NotFound();
        }

        // Users who are neither admin nor permitted may change only rules they created themselves.
        if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted && pfRule.CreatedByUserId != user.Id)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest("PermissionError");
        }

        // Only these fields are copied from the DTO. Ordinal is handled further down, and fields
        // such as IsActive, CreatedByUserId and PFRuleAddingType keep their stored values.
        pfRule.ApplicationName = pfRuleDto.ApplicationName;
        pfRule.LocalAddresses = pfRuleDto.LocalAddresses;
        pfRule.LocalPorts = pfRuleDto.LocalPorts;
        pfRule.RemoteAddresses = pfRuleDto.RemoteAddresses;
        pfRule.RemotePorts = pfRuleDto.RemotePorts;
        pfRule.PFRuleActionType = pfRuleDto.PFRuleActionType;
        pfRule.PFRuleDirectionType = pfRuleDto.PFRuleDirectionType;
        pfRule.PFRuleProtocolType = pfRuleDto.PFRuleProtocolType;
        pfRule.Name = pfRuleDto.Name;
        pfRule.TypesAndCodes = pfRuleDto.TypesAndCodes;

        // The assignments are replaced, not merged: all existing entries are removed and then
        // rebuilt from the request, so an empty selection clears them.
        _context.GroupPFRuleEntries.RemoveRange(pfRule.GroupPFRuleEntries);
        _context.DevicePFRuleEntries.RemoveRange(pfRule.DevicePFRuleEntries);

        if (pfRuleDto.SelectedDevices != null && pfRuleDto.SelectedDevices.Any())
        {
            var entry = pfRuleDto.SelectedDevices.Select(x => new DevicePFRuleEntry
            {
                DeviceId = x,
                PFRuleId = pfRule.Id
            });

            await _context.DevicePFRuleEntries.AddRangeAsync(entry);
        }

        if (pfRuleDto.SelectedGroups != null && pfRuleDto.SelectedGroups.Any())
        {
            var entry = pfRuleDto.SelectedGroups.Select(x => new GroupPFRuleEntry
            {
                GroupId = x,
                PFRuleId = pfRule.Id
            });

            await _context.GroupPFRuleEntries.AddRangeAsync(entry);
        }

        if (pfRuleDto.SelectedDevices.Count >= 0 || pfRuleDto.SelectedGroups.Count >= 0)
        {
            _context.PFRules.FirstOrDefault(x => x.Id == pfRuleDto.Id).IsDisabled = false;
        }

        // This is the same fallback as in create: a restricted user with no selection gets the
        // rule bound to all of their permitted groups.
        if (!checkUserAdminResponse.IsAdmin &&
            !checkUserAdminResponse.IsPermitted &&
            !pfRuleDto.SelectedGroups.Any() &&
            !pfRuleDto.SelectedDevices.Any())
        {
            pfRuleDto.SelectedGroups = user.PermittedGroups.Select(x => x.GroupId).ToList();

            var entry = pfRuleDto.SelectedGroups.Select(x => new GroupPFRuleEntry
            {
                GroupId = x,
                PFRuleId = pfRule.Id
            });

            await _context.GroupPFRuleEntries.AddRangeAsync(entry);
        }

        #region Calculating Ordinals

        // Moves the rule from its old position to the requested one and shifts only the rules in
        // between. The rule's own old Ordinal is outside both ranges, so the rule itself is never
        // shifted.
        if (pfRule.Ordinal != pfRuleDto.Ordinal)
        {
            if (pfRuleDto.Ordinal == 0)
            {
                var topOrdinalRule = _context.PFRules.OrderByDescending(x => x.Ordinal).FirstOrDefault();

                if (topOrdinalRule == null)
                {
                    pfRuleDto.Ordinal = 1;
                }
                else
                {
                    // A requested Ordinal of 0 moves the rule to the current top position, not
                    // top+1, because the rule already occupies one slot. If the rule is already on
                    // top, both shift ranges are empty.
                    pfRuleDto.Ordinal = topOrdinalRule.Ordinal;
                }
            }

            if (pfRule.Ordinal > pfRuleDto.Ordinal)
            {
                // Moving up the list, from 4 to 2, pushes the rules at 2 and 3 to 3 and 4.
                var pfRules = _context.PFRules.Where(x => x.Ordinal >= pfRuleDto.Ordinal && x.Ordinal < pfRule.Ordinal);
                foreach (var p in pfRules)
                {
                    p.Ordinal++;
                }
            }
            else
            {
                // Moving down the list, from 2 to 5, pulls the rules at 3, 4 and 5 to 2, 3 and 4.
                var pfRules = _context.PFRules.Where(x => x.Ordinal > pfRule.Ordinal && x.Ordinal <= pfRuleDto.Ordinal);
                foreach (var p in pfRules)
                {
                    p.Ordinal--;
                }
            }

            pfRule.Ordinal = pfRuleDto.Ordinal;
        }

        #endregion

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;

        await _context.CreateAuditLogAsync(auditLog, user);

        await _context.SaveChangesAsync();

        return NoContent();
    }

    /// <summary>
    /// Moves the rule previousId onto the position of currentId and shifts the rules in between by
    /// one.
    /// </summary>
    [HttpGet("{previousId}/{currentId}/swapRule")]
    public async Task<IActionResult> SwapRule(Guid previousId, Guid currentId)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Move,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Firewall
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Firewall, PageId.Firewall, auditLog);

        // FindAsync returns tracked instances, and EF Core's identity resolution makes the loop
        // below yield the same objects. So currentPFRule's own Ordinal changes inside that loop
        // before it is read again.
        var previewPFRule = await _context.PFRules.FindAsync(previousId);
        if (previewPFRule is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest();
        }

        var currentPFRule = await _context.PFRules.FindAsync(currentId);
        if (currentPFRule is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest();
        }

        if (previewPFRule.Ordinal != currentPFRule.Ordinal)
        {
            if (previewPFRule.Ordinal > currentPFRule.Ordinal)
            {
                // From 5 onto 2: the rules at 2, 3 and 4 become 3, 4 and 5, including
                // currentPFRule, which is now at 3. The moved rule then takes 3-1=2.
                var pfRules = _context.PFRules.Where(x =>
                    x.Ordinal >= currentPFRule.Ordinal && x.Ordinal < previewPFRule.Ordinal);

                foreach (var p in pfRules)
                {
                    p.Ordinal++;
                }

                previewPFRule.Ordinal = currentPFRule.Ordinal - 1;
            }
            else
            {
                // From 2 onto 5: the rules at 3, 4 and 5 become 2, 3 and 4, with currentPFRule now
                // at 4. The moved rule then takes 4+1=5.
                var pfRules = _context.PFRules.Where(x => x.Ordinal > previewPFRule.Ordinal &&
                                                          x.Ordinal <= currentPFRule.Ordinal);
                foreach (var p in pfRules)
                {
                    p.Ordinal--;
                }

                previewPFRule.Ordinal = currentPFRule.Ordinal + 1;
            }
        }
        else
        {
            // Equal Ordinals return 200 without saving and without writing an audit entry.
            return Ok();
        }

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = currentPFRule.Name;

        await _context.CreateAuditLogAsync(auditLog, user);

        await _context.SaveChangesAsync();
        return Ok();
    }

    [HttpGet("{id}/changeFirewallState")]
    public async Task<IActionResult> ChangeFirewallState(Guid id)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Move,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Firewall
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Firewall, PageId.Firewall, auditLog);

        var pfRule = await _context.PFRules.FindAsync(id);
        if (pfRule is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest();
        }

        // Each call flips the active flag, and the audit action is then set to match the new
        // state. Here the save runs before the audit log is created, unlike in create and update.
        pfRule.IsActive = !pfRule.IsActive;

        auditLog.AuditLogActionType = pfRule.IsActive ? AuditLogActionType.Active : AuditLogActionType.Deactivate;

        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = pfRule.Name;

        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Delete,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Firewall
        };

        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Firewall, PageId.Undefined, auditLog);

        var pfRule = await _context.PFRules.FindAsync(id);
        if (pfRule is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Error;

            await _context.CreateAuditLogAsync(auditLog, user);

            return NotFound();
        }

        var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
        // Ownership is checked only after the rule is found, so a missing id returns 404 even to
        // callers who may not delete it.
        if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted && pfRule.CreatedByUserId != user.Id)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;

            await _context.CreateAuditLogAsync(auditLog, user);

            return BadRequest("PermissionError");
        }

        // Closes the gap left by the deleted rule. With rules 1 to 5 and rule 3 deleted, rules 4
        // and 5 become 3 and 4.
        var pfRules = _context.PFRules.Where(x => x.Ordinal > pfRule.Ordinal);
        foreach (var p in pfRules)
        {
            p.Ordinal--;
        }

        _context.PFRules.Remove(pfRule);
        await _context.SaveChangesAsync();

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        // The rule name is read after the save; the in-memory entity still holds it.
        auditLog.Details = pfRule.Name;

        await _context.CreateAuditLogAsync(auditLog, user);

        return Ok();
    }
}
