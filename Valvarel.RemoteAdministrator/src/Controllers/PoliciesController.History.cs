/*
 * Serves read-only policy endpoints: policies not yet linked to a given group, the mime and media
 * type names a user may see, a single policy, and a policy's change history. Each action first
 * resolves the authenticated user from the shared _context and calls the UserHelper permission
 * helpers before querying. Rows are narrowed by role or by admin status, and rows with no creator
 * stay visible to everyone in the type endpoints. The group list and the history are built in
 * memory and then handed to DataTableQuery.ExecuteAsync, whose result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {
        /// <summary>
        /// Lists the policies the caller can see that have no GroupPolicies row for the groupId
        /// query parameter; for example, a policy linked only to groups A and B is returned for
        /// groupId C but not for A.
        /// </summary>
        [HttpGet("getFilteredPoliciesForGroup")]
        public async Task<IActionResult> GetAllExceptTheOnesThatAlreadyAddedForGroup()
        {
            //User
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Devices, null);
            UserHelperResponse checkAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty Message from CheckUserAdmin ends the request with 400 and that message,
            // before the group id is read.
            if (!string.IsNullOrEmpty(checkAdmin.Message))
            {
                return BadRequest(checkAdmin.Message);
            }

            // If the key is missing, FirstOrDefault returns a default pair whose Value converts to
            // a null string, so the next check returns 400.
            var groupIdGuid = Request.Query.FirstOrDefault((x) => x.Key == "groupId").Value;

            if (string.IsNullOrEmpty(groupIdGuid))
            {
                return BadRequest();
            }

            // An id that is present but malformed, such as "abc", also gets a 400 with no message.
            if (!Guid.TryParse(groupIdGuid, out Guid groupId))
            {
                return BadRequest();
            }

            List<Policy> policies;

            // Admins and permitted users load every policy, and other users only those they
            // created. GroupPolicies and PolicyProperties are eager-loaded because the loop below
            // reads both.
            if (checkAdmin.IsAdmin || checkAdmin.IsPermitted)
            {
                policies = await _context.Policies.Include((x) => x.GroupPolicies)
                                .Select((x) => x).Include((x) => x.PolicyProperties).ToListAsync();
            }
            else
            {
                policies = await _context.Policies.Where((x) => x.CreatedByUserId == user.Id).Include((x) => x.GroupPolicies)
                                .Select((x) => x).Include((x) => x.PolicyProperties).ToListAsync();
            }

            List<PolicyDto> result = new();

            foreach (Policy policy in policies)
            {
                // All is true on an empty collection, so a policy that belongs to no group at all
                // is included.
                if (policy.GroupPolicies.All((x) => x.GroupId != groupId))
                {
                    result.Add(new PolicyDto
                    {
                        Id = policy.Id,
                        Name = policy.Name,
                        CreationTime = policy.CreationTime,
                        ModificationTime = policy.ModificationTime,
                        ProductId = policy.ProductId,
                        ProductVersion = policy.ProductVersion,
                        Properties = policy.PolicyProperties.Select((p) => new PolicyPropertyDto(p))
                    });
                }
            }

            // The identity selector passes each PolicyDto through unchanged.
            DataTableQueryResult<PolicyDto> response =
                await DataTableQuery.ExecuteAsync(this, result, (group) => group);

            return Ok(response);
        }

        [HttpGet("getMimeTypes")]
        public async Task<IActionResult> GetMimeTypes()
        {
            //User
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies, null);

            // All mime types are loaded into memory and filtered there, not in the database query.
            List<MimeTypes> mimes = _context.MimeTypes.ToList();

            //If user is not admin check which mime types to return for that user
            if (user.Role != UserRole.Administrator)
            {
                if (user.Role == UserRole.Partner)
                {
                    // Partners see the types created by any user listed in their PermittedUsers
                    // rows. The ids are nullable so Contains can compare them with the nullable
                    // CreatedByUserId.
                    List<Guid?> permittedUsers = _context.PermittedUsers.Where((x) => x.UserId == user.Id).Select((x) => x.PermittedUserId).ToList();
                    mimes = mimes.Where((x) => permittedUsers.Contains(x.CreatedByUserId) || x.CreatedByUserId is null).ToList();
                }
                else
                {
                    // Other non-admin roles see only their own types plus those with no creator.
                    mimes = mimes.Where((x) => x.CreatedByUserId == user.Id || x.CreatedByUserId is null).ToList();
                }
            }

            List<string> result = new();

            foreach (var mime in mimes)
            {
                result.Add(mime.MimeType);
            }

            return Ok(result);
        }

        [HttpGet("getMediaTypes")]
        public async Task<IActionResult> GetMediaTypes()
        {
            //User
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies, null);

            // Uses the same role filter as GetMimeTypes, but for media types, and returns their
            // MediaName values.
            List<MediaTypes> mediaTypes = _context.MediaTypes.ToList();

            //If user is not admin check which media types to return for that user
            if (user.Role != UserRole.Administrator)
            {
                if (user.Role == UserRole.Partner)
                {
                    List<Guid?> permittedUsers = _context.PermittedUsers.Where((x) => x.UserId == user.Id).Select((x) => x.PermittedUserId).ToList();
                    mediaTypes = mediaTypes.Where((x) => permittedUsers.Contains(x.CreatedByUserId) || x.CreatedByUserId is null).ToList();
                }
                else
                {
                    mediaTypes = mediaTypes.Where((x) => x.CreatedByUserId == user.Id || x.CreatedByUserId is null).ToList();
                }
            }

            List<string> mediaTypesString = new();

            foreach (var mediaType in mediaTypes)
            {
                mediaTypesString.Add(mediaType.MediaName);
            }

            return Ok(mediaTypesString);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            //User
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies, null);

            // No related data is included here, and an unknown id returns 404.
            Policy policy = await _context.Policies.FirstOrDefaultAsync((x) => x.Id == id);

            if (policy == null)
            {
                return NotFound();
            }

            UserHelperResponse checkAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            await UserHelper.IsTheUserChangingTheirOwnCreation(
                _context, user, policy.CreatedByUserId, checkAdminResponse, null);

            var policyDto = new PolicyDto(policy);

            // If the DTO built from the policy has no properties, they are loaded separately by
            // PolicyId so the response still carries them.
            if (!policyDto.Properties.Any())
            {
                var policyProperties = await _context.PolicyProperties.Where((x) => x.PolicyId == id).ToListAsync();

                policyDto.Properties = policyProperties.Select((x) => new PolicyPropertyDto(x));
            }

            return Ok(policyDto);
        }

        [HttpGet("{id}/getPolicyHistory")]
        public async Task<IActionResult> GetPolicyHistory(Guid id)
        {
            //User
            User user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies, null);

            // CreatedByUser is included so the creation entry can show the creator's name. An
            // unknown id returns 400 here, unlike the 404 from GetById.
            Policy policy = await _context.Policies.Include(i => i.CreatedByUser)
                .FirstOrDefaultAsync((x) => x.Id == id);

            if (policy == null)
            {
                return BadRequest();
            }

            UserHelperResponse checkAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            await UserHelper.IsTheUserChangingTheirOwnCreation(
                _context, user, policy.CreatedByUserId, checkAdminResponse, null);

            // Only properties named ChangePolicy or AssignChange count as history events, and
            // their creators are loaded for display.
            List<PolicyProperty> policyProperties = await _context.PolicyProperties.Include(i => i.CreatedByUser)
                .Where((x) => (x.Name == "ChangePolicy" || x.Name == "AssignChange") && x.PolicyId == id)
                .ToListAsync();

            // The first entry is a synthetic CreatePolicy record built from the policy itself,
            // with no Id. Each later entry comes from one history property.
            List<PolicyLogResponseDto> policyLogResponses = new();

            //Insert the policy creation options to the result list first
            policyLogResponses.Add(new PolicyLogResponseDto
            {
                UserName =
                policy.CreatedByUser?.Name != GeneralVariables.DefaultRemoteAdmin ||
                (user.Name == GeneralVariables.DefaultRemoteAdmin &&
                policy.CreatedByUser?.Name == GeneralVariables.DefaultRemoteAdmin)
                ? policy.CreatedByUser?.Name : "",
                Name = "CreatePolicy",
                CreatedByUserId = policy.CreatedByUserId,
                CreationTime = policy.CreationTime
            });

            foreach (var policyProperty in policyProperties)
            {
                // The creator's name is shown unless it equals
                // GeneralVariables.DefaultRemoteAdmin. That name is shown only to a caller whose
                // own name matches it, and every other caller gets an empty string. The creation
                // entry above uses the same rule.
                string userName = policyProperty.CreatedByUser?.Name != GeneralVariables.DefaultRemoteAdmin ||
                (user.Name == GeneralVariables.DefaultRemoteAdmin &&
                policyProperty.CreatedByUser?.Name == GeneralVariables.DefaultRemoteAdmin)
                ? policyProperty.CreatedByUser?.Name : "";
                policyLogResponses.Add(
                    new PolicyLogResponseDto
                    {
                        Id = policyProperty.Id,
                        UserName = userName,
                        Name = policyProperty.Name,
                        CreatedByUserId = policyProperty.CreatedByUserId,
                        CreationTime = policyProperty.CreationTime
                    }
                );
            }

            // Entries are ordered newest first by CreationTime before DataTableQuery handles them,
            // so the CreatePolicy entry sorts by the policy's own creation time.
            DataTableQueryResult<PolicyLogResponseDto> response = await DataTableQuery.ExecuteAsync(
                    this, policyLogResponses.OrderByDescending(x => x.CreationTime), x => x);

            return Ok(response);
        }
    }
}
