/*
 * Serves read-only policy listings for the admin UI, each endpoint narrowed to the policies the
 * signed-in caller may see. Every action first resolves the caller, checks page permission and the
 * admin status from UserHelper.CheckUserAdmin, and returns 400 with its message if that message is
 * set. The same visibility filter is then built on Policies: the partner user list if one comes
 * back, otherwise a per-role rule for callers who are neither admin nor permitted. The filtered
 * query is projected to DTOs or joined to devices or users, and the result is handed to
 * DataTableQuery.ExecuteAsync before being returned as 200.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]")]
    [Authorize]
    public partial class PoliciesController : Controller
    {
        /// <summary>
        /// Shared by every action, both to resolve the calling user and to run every query in the
        /// request.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        public PoliciesController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        // GET: api/policies/getAll
        [HttpGet("getAll")]
        public async Task<IActionResult> GetAll()
        {
            // The caller lookup and page-permission check run before any policy data is touched,
            // and each action repeats them in this order.
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Policies);

            // A non-empty Message means the admin check refused the caller, so the action stops
            // with 400 before building any query.
            var responseUserAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(responseUserAdmin.Message))
            {
                return BadRequest(responseUserAdmin.Message);
            }

            // Only a query definition at this point: the Where clauses below compose onto it and
            // nothing reaches the database until the projected result is enumerated.
            var policiesQuery = _context.Policies.AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();

            // Any exception from the partner lookup becomes a 400 carrying the exception text
            // instead of propagating.
            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            // Visibility rule: a non-empty partner list wins regardless of admin flags; otherwise
            // admins and permitted callers see everything. The rest see a narrowed set. Example:
            // no partner ids, IsAdmin and IsPermitted false, Role User, PermittedUsers rows for
            // the caller naming A and B, gives only policies created by A or B, and the caller's
            // own policies are excluded unless the caller is listed.
            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!responseUserAdmin.IsAdmin && !responseUserAdmin.IsPermitted)
                {
                    if (user.Role == UserRole.User)
                    {
                        // ToList runs this query immediately, so the ids become a local list that
                        // the policy query can test with Contains.
                        var permittedUsers = _context.PermittedUsers
                            .Where(x => x.UserId == user.Id)
                            .Select(x => x.PermittedUserId)
                            .ToList();

                        policiesQuery = policiesQuery
                            .Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        // Any role other than User falls back to policies the caller created
                        // personally.
                        policiesQuery = policiesQuery
                            .Where(x => x.CreatedByUserId == user.Id);
                    }
                }
            }
            else
            {
                // Partner-scoped callers see only policies created by the returned user ids, even
                // if they are admins.
                policiesQuery = policiesQuery.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            // ProjectTo folds the PolicyDto mapping into the SQL, so only the mapped columns are
            // selected.
            var response = _mapper.ProjectTo<PolicyDto>(policiesQuery);

            var result = await DataTableQuery.ExecuteAsync(this, response, x => x);
            return Ok(result);
        }

        [HttpGet("{policyId}/getDevicesPolicyDetail")]
        public async Task<IActionResult> GetDevicesPolicyDetail(Guid policyId)
        {
            // An empty id is rejected before the caller lookup or any other database call.
            if (policyId == Guid.Empty)
            {
                return BadRequest();
            }

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Policies);

            var responseUserAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(responseUserAdmin.Message))
            {
                return BadRequest(responseUserAdmin.Message);
            }
            var deviceIds = new List<Guid>();

            var policiesQuery = _context.Policies.AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();

            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!responseUserAdmin.IsAdmin && !responseUserAdmin.IsPermitted)
                {
                    if (user.Role == UserRole.User)
                    {
                        var permittedUsers = _context.PermittedUsers
                            .Where(x => x.UserId == user.Id)
                            .Select(x => x.PermittedUserId)
                            .ToList();

                        policiesQuery = policiesQuery
                            .Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        policiesQuery = policiesQuery
                            .Where(x => x.CreatedByUserId == user.Id);
                    }
                }
            }
            else
            {
                policiesQuery = policiesQuery.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            // The id lookup runs on the visibility-filtered query, so a policy the caller may not
            // see gets the same 400 as one that does not exist.
            var policy = policiesQuery.Include(x => x.DevicePolicies).FirstOrDefault(x => x.Id == policyId);

            if (policy == null)
            {
                return BadRequest();
            }

            // Device ids come from the policy's DevicePolicies link rows, which the Include above
            // loaded with the policy.
            var devicePolicyDeviceIds = policy.DevicePolicies.Select(y => y.DeviceId);

            deviceIds.AddRange(devicePolicyDeviceIds);

            // Duplicate links collapse here, for example rows pointing at D1, D1 and D2 leave the
            // list D1, D2.
            deviceIds = deviceIds.Distinct().ToList();

            // Devices are selected by membership in that id list, so an empty policy yields an
            // empty device set rather than an error.
            var query = _context.Devices
                .Include(x => x.DeviceIdentifiers)
                .Include(x => x.Agents)
                .Where(x => deviceIds.Contains(x.Id))
                .AsQueryable();

            var result = _mapper.ProjectTo<DeviceListDto>(query);

            // The projected devices are paired with the loaded policy before the table query runs
            // on them.
            var listed = CheckPolicyStatus(result, policy);

            var finalResult = await DataTableQuery.ExecuteAsync(this, listed, x => x);

            return Ok(finalResult);
        }

        [HttpGet("{policyId}/{groupId}/getGroupsPolicyDetail")]
        public async Task<IActionResult> GetGroupsPolicyDetail(Guid policyId, Guid groupId)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Policies);

            var responseUserAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(responseUserAdmin.Message))
            {
                return BadRequest(responseUserAdmin.Message);
            }

            return Ok();
        }

        [HttpGet("{policyId}/getUsersPolicyDetail")]
        public async Task<IActionResult> GetUsersPolicyDetail(Guid policyId)
        {
            if (policyId == Guid.Empty)
            {
                return BadRequest();
            }

            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Policies);

            var responseUserAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(responseUserAdmin.Message))
            {
                return BadRequest(responseUserAdmin.Message);
            }
            var userIds = new List<Guid>();

            var policiesQuery = _context.Policies.AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();

            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!responseUserAdmin.IsAdmin && !responseUserAdmin.IsPermitted)
                {
                    if (user.Role == UserRole.User)
                    {
                        var permittedUsers = _context.PermittedUsers
                            .Where(x => x.UserId == user.Id)
                            .Select(x => x.PermittedUserId)
                            .ToList();

                        policiesQuery = policiesQuery
                            .Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        policiesQuery = policiesQuery
                            .Where(x => x.CreatedByUserId == user.Id);
                    }
                }
            }
            else
            {
                policiesQuery = policiesQuery.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            // UserPolicies is included so the linked user ids are available once the policy is
            // loaded.
            var policy = await policiesQuery.Include(x => x.UserPolicies)
                .FirstOrDefaultAsync(x => x.Id == policyId);

            if (policy == null)
            {
                return BadRequest();
            }

            var userPolicyUserIds = policy.UserPolicies.Select(y => y.UserId);

            userIds.AddRange(userPolicyUserIds);

            userIds = userIds.Distinct().ToList();

            var ldapAndLocalUsersList = new List<UserForPolicyDto>();

            // Only users that have an LDAP server or are flagged local are kept; other linked
            // users are dropped from the result even though the policy references them.
            var ldapAndLocalUsers = _context.Users
                .Where(x => (x.LdapServerId != null || x.IsLocalUser) && userIds.Contains(x.Id))
                .AsQueryable();

            // Enumerating runs the user query, and each user gets its own server-name lookup; a
            // user with no LdapServerId matches no server, so LdapServer ends up null through the
            // null-conditional.
            foreach (var policyUser in ldapAndLocalUsers)
            {
                ldapAndLocalUsersList.Add(new UserForPolicyDto
                {
                    Id = policyUser.Id,
                    UserName = policyUser.Name,
                    LdapServer = (await _context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == policyUser.LdapServerId))
                        ?.Name,
                    DistinguishedName = policyUser.DistinguishedName,
                    IsLocalUser = policyUser.IsLocalUser
                });
            }

            // The list is already in memory here, unlike the other actions, which pass an
            // unexecuted query.
            var result = await DataTableQuery.ExecuteAsync(this, ldapAndLocalUsersList, x => x);
            return Ok(result);
        }

        [HttpGet("getFilteredPolicies")]
        public async Task<IActionResult> GetAllExceptTheOnesThatAlreadyAdded()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Policies);

            var checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }

            var policiesQuery = _context.Policies.AsQueryable();

            var partnerPermittedUserIds = new List<Guid?>();

            try
            {
                partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }

            if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    if (user.Role == UserRole.User)
                    {
                        var permittedUsers = _context.PermittedUsers
                            .Where(x => x.UserId == user.Id)
                            .Select(x => x.PermittedUserId)
                            .ToList();

                        policiesQuery = policiesQuery
                            .Where(x => permittedUsers.Contains(x.CreatedByUserId));
                    }
                    else
                    {
                        policiesQuery = policiesQuery
                            .Where(x => x.CreatedByUserId == user.Id);
                    }
                }
            }
            else
            {
                policiesQuery = policiesQuery.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
            }

            // The device id is read directly from the deviceId query-string key rather than a
            // route parameter.
            var deviceId = Request.Query.FirstOrDefault(x => x.Key == "deviceId").Value;

            var deviceIdGuid = Guid.Parse(deviceId);

            // The first agent found for the device decides which products' policies are offered;
            // no agent means 404.
            var agent = await _context.Agents.FirstOrDefaultAsync(x => x.DeviceId == deviceIdGuid);

            if (agent == null)
            {
                return NotFound();
            }

            // For plain agents, every visible EndpointAgent policy is returned, with no check for
            // policies already assigned to this device.
            if (agent.Type == AgentType.Agent)
            {
                var response = policiesQuery
                    .Where(x => x.ProductId == ProductInfo.EndpointAgent.Id)
                    .ProjectTo<PolicyDto>(_mapper.ConfigurationProvider);

                var result = await DataTableQuery.ExecuteAsync(this, response, x => x, false);

                return Ok(result);
            }

            // Other agent types keep only policies not yet linked to the device whose product
            // matches the agent: EndpointSecurity for EndpointSecurity agents,
            // EndpointMobileSecurity for AndroidAntivirus agents, so any other agent type gets an
            // empty list. A policy with no ProductVersion fits any engine version; one with a
            // version fits only an agent whose AntivirusEngineVersion is equal to it.
            var filteredLicenses = policiesQuery
                .Include(x => x.DevicePolicies)
                .Where(x => x.DevicePolicies.All(a => a.DeviceId != deviceIdGuid)
                            && ((x.ProductId == ProductInfo.EndpointSecurity.Id && agent.Type == AgentType.EndpointSecurity)
                                || (x.ProductId == ProductInfo.EndpointMobileSecurity.Id && agent.Type == AgentType.AndroidAntivirus))
                            && (string.IsNullOrEmpty(x.ProductVersion) || x.ProductVersion == agent.AntivirusEngineVersion))
                .ProjectTo<PolicyDto>(_mapper.ConfigurationProvider);

            // Both branches pass false as the final argument, unlike the other actions, which use
            // the default.
            var finalResult = await DataTableQuery.ExecuteAsync(this, filteredLicenses, x => x, false);

            return Ok(finalResult);
        }
    }
}
