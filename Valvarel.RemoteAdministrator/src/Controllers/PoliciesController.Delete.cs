/*
 * Serves the policy endpoints for reading a property's change history, fetching the first stored
 * policy as a template, deleting a policy, listing the devices, groups and users bound to a
 * policy, and listing product ids in use. Every action except GetProducts first resolves the
 * signed-in user through the shared _context and runs the Policies page permission check. History
 * reads turn comma-separated server ids in stored log entries into server names before returning
 * them. Delete closes the gaps in each device, group and user ordinal sequence, removes the policy
 * and its properties in one save, then writes an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {
        /// <summary>
        /// Looks up one PolicyProperty row by id and returns its Value parsed as a list of
        /// PolicyLogDto. A property named "AssignChange" is not parsed and yields an empty list.
        /// </summary>
        [HttpGet("{id}/getPolicyHistoryDetail")]
        public async Task<IActionResult> GetPolicyHistoryDetail(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);

            var policyLogs = new List<PolicyLogDto>();
            var policyProperty =
                await _context.PolicyProperties.FirstOrDefaultAsync(x =>
                    x.Id == id);

            if (policyProperty == null) return NotFound();


            // Value is expected to hold a JSON array of log entries. Deserializing text that is
            // not valid JSON makes JsonConvert throw.
            if (policyProperty.Name != "AssignChange")
            {
                policyLogs = JsonConvert.DeserializeObject<List<PolicyLogDto>>(policyProperty.Value);
            }

            //for server list update and log
            if (policyLogs != null)
            {
                // Only the first entry named "UpdateServers" is rewritten. Its old and new values
                // are comma-separated server ids, and each is replaced by the matching server
                // names.
                if (policyLogs.Any(x => x.Name == "UpdateServers"))
                {
                    var oldServerNames = new List<string>();
                    var newServerNames = new List<string>();
                    var serverValue = policyLogs.FirstOrDefault(x => x.Name == "UpdateServers");
                    // Splitting "a,b," gives ["a","b",""], and an empty Value gives [""]. The
                    // empty pieces are skipped below.
                    var oldValues = serverValue.OldValue.Value.Split(",");
                    var newValues = serverValue.NewValue.Value.Split(",");

                    var serverIdGuid = Guid.Empty;
                    foreach (var server in oldValues)
                    {
                        if (server != string.Empty)
                        {
                            // new Guid throws FormatException for any piece that is not GUID text,
                            // which fails the whole request.
                            serverIdGuid = new Guid(server);
                            var serverModel =
                                await _context.ValvarelServers.FirstOrDefaultAsync(x =>
                                    x.Id == serverIdGuid);
                            // Ids with no matching server are dropped without notice, so the name
                            // list can be shorter than the id list.
                            if (serverModel != null)
                            {
                                oldServerNames.Add(serverModel.Name);
                            }
                        }
                    }

                    foreach (var server in newValues)
                    {
                        if (server != string.Empty)
                        {
                            serverIdGuid = new Guid(server);
                            var serverModel =
                                await _context.ValvarelServers.FirstOrDefaultAsync(x =>
                                    x.Id == serverIdGuid);
                            if (serverModel != null)
                            {
                                newServerNames.Add(serverModel.Name);
                            }
                        }
                    }

                    // Names are joined with ", ", so the rewritten value exists only for display
                    // and is never parsed back into ids.
                    serverValue.OldValue.Value = string.Join(", ", oldServerNames);
                    serverValue.NewValue.Value = string.Join(", ", newServerNames);
                }

                //for server list log update and log
                if (policyLogs.Any(x => x.Name == "LogServers"))
                {
                    var newServerNames = new List<string>();
                    var oldServerNames = new List<string>();
                    var serverValue = policyLogs.FirstOrDefault(x => x.Name == "LogServers");
                    var oldValues = serverValue.OldValue.Value.Split(",");
                    var newValues = serverValue.NewValue.Value.Split(",");

                    var serverIdGuid = Guid.Empty;
                    foreach (var server in oldValues)
                    {
                        if (server != string.Empty)
                        {
                            serverIdGuid = new Guid(server);
                            var serverModel =
                                await _context.ValvarelServers.FirstOrDefaultAsync(x =>
                                    x.Id == serverIdGuid);
                            if (serverModel != null)
                            {
                                newServerNames.Add(serverModel.Name);
                            }
                        }
                    }

                    foreach (var server in newValues)
                    {
                        if (server != string.Empty)
                        {
                            serverIdGuid = new Guid(server);
                            var serverModel =
                                await _context.ValvarelServers.FirstOrDefaultAsync(x =>
                                    x.Id == serverIdGuid);
                            if (serverModel != null)
                            {
                                oldServerNames.Add(serverModel.Name);
                            }
                        }
                    }

                    serverValue.OldValue.Value = string.Join(", ", newServerNames);
                    serverValue.NewValue.Value = string.Join(", ", oldServerNames);
                }
            }


            // Passes the list to DataTableQuery with an identity projection and returns its result
            // unchanged.
            var result = await DataTableQuery.ExecuteAsync(this,
                policyLogs.AsEnumerable(),
                x => x);

            return Ok(result);
        }

        /// <summary>
        /// Returns the first Policies row as a template, with no ordering applied.
        /// </summary>
        [HttpGet("default")]
        public async Task<IActionResult> GetDefaultPolicy()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);

            var policy = await _context.Policies.FirstOrDefaultAsync();

            if (policy == null) return NotFound();

            var policyDto = new PolicyDto(policy);
            // When the PolicyDto constructor supplies no properties, they are loaded directly by
            // PolicyId so the template still carries its settings.
            if (!policyDto.Properties.Any())
            {
                var policyProperties = await _context.PolicyProperties.Where(x => x.PolicyId == policy.Id )
                    .ToListAsync();
                policyDto.Properties = policyProperties.Select(x => new PolicyPropertyDto(x));
            }

            // Clears the id so the returned copy does not point at the stored policy.
            policyDto.Id = Guid.Empty;

            return Ok(policyDto);
        }


        #region Helpers

        /// <summary>
        /// Parses prop.ToString() as a JSON PolicyPropertyDto. It returns null for a null input and
        /// also for a parsed property whose Value is null, so callers can treat both as absent.
        /// </summary>
        private static PolicyPropertyDto GetPolicyProperty(object prop)
        {
            if (prop == null) return null;

            var val = JsonConvert.DeserializeObject<PolicyPropertyDto>(prop.ToString());
            if (val.Value == null) return null;
            return val;
        }

        #endregion

        /// <summary>
        /// Deletes a policy by id. A missing policy gives NotFound plus an Error audit entry. On
        /// success it returns 201 CreatedAtAction, pointing at GetById with the deleted id.
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // The audit record starts here so the permission check and the ownership check can
            // attach it as they run.
            var auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Policy
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies, auditLog);

            var policy = await _context.Policies.FirstOrDefaultAsync(x => x.Id == id);

            if (policy == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // Whether the user is an admin is looked up first and passed to the ownership check,
            // which compares the caller against policy.CreatedByUserId.
            var userAdmin = await UserHelper.CheckUserAdmin(_context, user.Id);
            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, policy.CreatedByUserId, userAdmin,
                auditLog);

            //Reorder the other policies of devices that have this policy
            var devicePolicies = await _context.DevicePolicies.Where(x => x.PolicyId == id).ToListAsync();

            // Finds every group and user link to this policy. Their positions define the gaps to
            // close below.
            var groupPolicies = await _context.GroupPolicies.Where(x => x.PolicyId == id).ToListAsync();
            var userPolicies = await _context.UserPolicies.Where(x => x.PolicyId == id).ToListAsync();

            // For each device holding the policy, every later ordinal on that device moves down by
            // one. Example: ordinals 1,2,3 with this policy at 2 leave the policy at 3 renumbered
            // to 2. The changes are only tracked here and are written by the SaveChangesAsync
            // below.
            foreach (var devicePolicy in devicePolicies)
            {
                var dbDevicePolicies = await _context.DevicePolicies.Where(x =>
                    x.DeviceId == devicePolicy.DeviceId && x.Ordinal > devicePolicy.Ordinal).ToListAsync();
                foreach (var dbDevicePolicy in dbDevicePolicies)
                {
                    dbDevicePolicy.Ordinal--;
                }
            }

            //Reorder the other policies of users/groups that have this policy
            foreach (var groupPolicy in groupPolicies)
            {
                var dbGroupPolicies = await _context.GroupPolicies.Where(x =>
                    x.GroupId == groupPolicy.GroupId && x.Ordinal > groupPolicy.Ordinal).ToListAsync();
                foreach (var dbGroupPolicy in dbGroupPolicies)
                {
                    dbGroupPolicy.Ordinal--;
                }
            }

            // Applies the same shift within each user, keyed by UserId.
            foreach (var userPolicy in userPolicies)
            {
                var dbUserPolicies = await _context.UserPolicies.Where(x =>
                    x.UserId == userPolicy.UserId && x.Ordinal > userPolicy.Ordinal).ToListAsync();
                foreach (var dbUserPolicy in dbUserPolicies)
                {
                    dbUserPolicy.Ordinal--;
                }
            }

            // The properties are removed before the policy, and all ordinal edits and removals are
            // committed in one SaveChangesAsync call.
            _context.PolicyProperties.RemoveRange(policy.PolicyProperties);
            _context.Policies.Remove(policy);
            await _context.SaveChangesAsync();
            // Runs only after the deletion has been saved.
            await this.CheckLocalUpdateServer();
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            // The policy name is kept in the audit details, since the id alone no longer resolves
            // to a row.
            auditLog.Details = policy.Name;

            await _context.CreateAuditLogAsync(auditLog, user);
            return this.CreatedAtAction(nameof(GetById), new { id = policy.Id },
                new { id = policy.Id });
        }


        [HttpGet("getSelectedDevices/{id}")]
        public async Task<IActionResult> GetSelectedDevices(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);

            // Returns the device ids linked to the policy as a deferred query, run when the
            // response is serialized. An unknown id yields an empty list, not NotFound.
            var selectedDevices = _context.DevicePolicies.Where(x => x.PolicyId == id).Select(x => x.DeviceId);

            return Ok(selectedDevices);
        }


        [HttpGet("getSelectedGroups/{id}")]
        public async Task<IActionResult> GetSelectedGroups(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);

            // Returns the linked group ids the same way, and also gives an empty list for an
            // unknown policy.
            var selectedGroups = _context.GroupPolicies.Where(x => x.PolicyId == id).Select(x => x.GroupId);

            return Ok(selectedGroups);
        }


        [HttpGet("getSelectedUsers/{id}")]
        public async Task<IActionResult> GetSelectedUsers(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);

            // Returns the linked user ids the same way.
            var selectedUsers = _context.UserPolicies.Where(x => x.PolicyId == id).Select(x => x.UserId);

            return Ok(selectedUsers);
        }


        /// <summary>
        /// Returns each distinct ProductId found across all policies. It runs without user lookup
        /// or permission check.
        /// </summary>
        [HttpGet("getProducts")]
        public async Task<IActionResult> GetProducts()
        {
            var products = _context.Policies.Select(x => x.ProductId).Distinct().ToList();
            return Ok(products);
        }
    }
}
