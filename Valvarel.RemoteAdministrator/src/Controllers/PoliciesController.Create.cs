/*
 * Creates a policy from a loosely typed JSON body posted to this controller. After a page-level
 * permission check, users who are neither admin nor permitted have each target list (devices,
 * groups, users) checked before anything is built. The method then walks the body's top-level
 * keys. Entries under "properties" become PolicyProperty rows, with device-control and
 * update-schedule values normalized first. Name and product fields are copied onto the Policy, and
 * each selected device, group or user gets a link row placed after its existing ones. A
 * PolicyVersion holding the raw request JSON is added, everything is saved in one SaveChangesAsync
 * call, and the outcome is written to the audit log.
 */
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {
        /// <summary>
        /// The body binds as dynamic and is treated as a JObject below, so its top-level keys drive
        /// every step of the method.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] dynamic policyDto)
        {
            // The audit entry is prepared before any check so each exit can record it with the
            // same action, domain and caller address; only severity and details are filled in
            // later.
            AuditLog auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Policy,
            };

            var authenticatedUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, authenticatedUser, PageId.Policies, PageId.Undefined, auditLog);

            // The dynamic body is cast to JObject. Only its top-level keys go into the dictionary,
            // and nested objects stay as JSON tokens.
            JObject policyJson = policyDto;
            Dictionary<string, object> properties = policyJson.ToObject<Dictionary<string, object>>();
                
            var authorized = await UserHelper.CheckUserAdmin(_context, authenticatedUser.Id);
            // The pre-check runs only for users who are neither admin nor permitted, and it
            // happens before the Policy is created.
            if (!authorized.IsAdmin && !authorized.IsPermitted)
            {
                foreach (var item in properties)
                {
                    switch (item.Key)
                    {
                        // Target values are comma-separated id strings. A null value gives a null
                        // array. The last argument is true for device ids and false for group ids.
                        case "selectedDevices":
                            string[] deviceIds = item.Value?.ToString().Split(",");
                            await UserHelper.CheckUserPermittedGroupAsync(_context, authenticatedUser, auditLog, null, deviceIds, true);
                            break;
                        case "selectedGroups":
                            string[] groupIds = item.Value?.ToString().Split(",");
                            await UserHelper.CheckUserPermittedGroupAsync(_context, authenticatedUser, auditLog, null, groupIds, false);
                            break;
                        case "selectedUsers":
                            string[] userIds = item.Value?.ToString().Split(",");
                            await UserHelper.CheckPermittedUserAsync(_context, authenticatedUser, auditLog, selectedUserStrs: userIds);
                            break;
                    }
                }

            }


            Policy policy = new Policy();

            // The version is the UTC time to the second, so two policies created in the same
            // second get the same Version string.
            policy.Version = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // The policy is added before the loop so every property and link row below can use
            // policy.Id as its PolicyId.
            _context.Policies.Add(policy);

            foreach (var item in properties)
            {
                switch (item.Key)
                {
                    case "properties":
                        // The "properties" value is cast to JObject, and each of its keys becomes
                        // one candidate property row.
                        var jsonStr = (JObject)item.Value;
                        var jsonStrDic = jsonStr.ToObject<Dictionary<string, object>>();

                        foreach (var itemstrDic in jsonStrDic)
                        {
                            PolicyPropertyDto temp = GetPolicyProperty(itemstrDic.Value);

                            // Entries for which GetPolicyProperty returns null are skipped and
                            // produce no row.
                            if (temp == null)
                                continue;

                            var internalKey = itemstrDic.Key.FirstCharToUpper(new CultureInfo("en-US"));
                            // These three names are never stored as property rows, though they
                            // remain in the raw JSON saved in PolicyVersion.
                            if (internalKey == "ChangePolicy"
                                || internalKey == "WhiteList" 
                                || internalKey == "BlackList")
                                continue;

                            // Drop mime types that are not known to the server
                            if (internalKey == "EnableDeviceControl")
                            {
                                // A value that deserializes to null skips the whole property, so
                                // no row is written for it.
                                var deviceControl = JsonConvert.DeserializeObject<EnableDeviceControlDto>(temp.Value.ToString());
                                if (deviceControl == null)
                                    continue;

                                // The list of known mime type names is loaded from the database
                                // each time an EnableDeviceControl entry is processed.
                                var knownMimeTypes = await _context.MimeTypes.Select(x => x.MimeType).ToListAsync();

                                // Removals assign new lists instead of mutating, so both foreach
                                // loops keep walking the original collections. Example: Types
                                // ["a","x","y"] with x and y unknown gives ["a","y"] on x, then
                                // ["a"] on y. If Types were ["x","y"], x trims it to ["y"], and
                                // then y sees Count 1 and drops the whole group.
                                foreach (var mimeTypes in deviceControl.MimeTypes)
                                {
                                    foreach (var mimeType in mimeTypes.Types)
                                    {
                                        if (knownMimeTypes.Any(x => x == mimeType))
                                            continue;

                                        if (mimeTypes.Types.Count == 1)
                                        {
                                            deviceControl.MimeTypes = deviceControl.MimeTypes.Where(x => x != mimeTypes).ToList();
                                        }
                                        else
                                        {
                                            mimeTypes.Types = mimeTypes.Types.Where(x => x != mimeType).ToList();
                                        }

                                        // The value is re-serialized with camel-case names only
                                        // after a removal. Entries whose types are all known keep
                                        // their original value untouched.
                                        temp.Value = JsonConvert.SerializeObject(deviceControl, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                                    }
                                }
                            }

                            if (internalKey == "SchedulableUpdateSettings")
                            {
                                var valueDto = JsonConvert.DeserializeObject<UpdateSettingsDto>(temp.Value.ToString());

                                if (valueDto == null)
                                {
                                    continue;
                                }

                                // Only these five fields survive. The anonymous type is serialized
                                // with default settings, so the keys keep these PascalCase names.
                                var updateTime = new { valueDto.Type, valueDto.WeekType, valueDto.Day, valueDto.Hour, valueDto.Minute };
                                var normalized = JsonConvert.SerializeObject(updateTime);
                                temp.Value = normalized;
                            }

                            // Value is stored as text. Type records the runtime type of
                            // temp.Value, which is System.String whenever it was rewritten above.
                            PolicyProperty policyProperty = new PolicyProperty
                            {
                                Id = Guid.NewGuid(),
                                Name = internalKey,
                                PolicyId = policy.Id,
                                Value = temp.Value.ToString(),
                                State = temp.State,
                                Type = temp.Value.GetType().FullName
                            };

                            policy.PolicyProperties.Add(policyProperty);
                            _context.PolicyProperties.Add(policyProperty);
                        }

                        break;
                    case "name":
                        policy.Name = item.Value.ToString();
                        break;
                    case "product":
                        // Guid.Parse throws FormatException if the product value is not GUID text.
                        policy.ProductId = Guid.Parse(item.Value.ToString());
                        break;
                    case "productVersion":
                        // A null productVersion leaves ProductVersion null.
                        policy.ProductVersion = item.Value?.ToString() ?? null;
                        break;
                    case "selectedDevices":
                        // Splitting "a,,b" yields an empty middle entry, which the loop skips.
                        // Malformed ids throw in Guid.Parse, and ids with no matching device are
                        // skipped silently.
                        string[] selectedDevices = item.Value.ToString().Split(",");
                        foreach (var deviceId in selectedDevices)
                        {
                            if (string.IsNullOrEmpty(deviceId))
                            {
                                continue;
                            }

                            Guid id = Guid.Parse(deviceId);
                            var device = await _context.Devices
                                .FirstOrDefaultAsync(x => x.Id == id);

                            if (device == null)
                            {
                                continue;
                            }

                            // The query reads saved rows only, not links added earlier in this
                            // request. A device id repeated in the list therefore gets two links
                            // with the same ordinal.
                            var devicePolicy = await _context.DevicePolicies
                                .Where(x => x.DeviceId == id)
                                .OrderByDescending(x => x.Ordinal)
                                .FirstOrDefaultAsync();

                            // The new link goes after the device's highest existing ordinal:
                            // existing 0, 1, 2 gives 3, and a device with no links gets 0.
                            int ordinal = devicePolicy?.Ordinal + 1 ?? 0;

                            var newDevicePolicy = new DevicePolicy
                            {
                                DeviceId = device.Id,
                                PolicyId = policy.Id,
                                Ordinal = ordinal,
                                ModificationTime = DateTime.UtcNow,
                            };

                            _context.DevicePolicies.Add(newDevicePolicy);
                        }

                        break;
                    case "selectedGroups":
                        string[] selectedGroups = item.Value.ToString().Split(",");
                        foreach (var groupId in selectedGroups)
                        {
                            if (string.IsNullOrEmpty(groupId))
                            {
                                continue;
                            }

                            Guid id = Guid.Parse(groupId);
                            var group = await _context.Groups
                                .FirstOrDefaultAsync(x => x.Id == id);

                            if (group == null)
                            {
                                continue;
                            }

                            // A non-empty message from the admin check aborts the request on the
                            // first valid group. The warning is logged and BadRequest is returned
                            // before SaveChangesAsync runs.
                            if (!string.IsNullOrEmpty(authorized.Message))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, authenticatedUser);
                                return BadRequest(authorized.Message);
                            }

                            // Groups are re-checked here against the caller's own PermittedGroups
                            // list, in addition to the pre-check above.
                            if (!authorized.IsAdmin && !authorized.IsPermitted && !authenticatedUser.PermittedGroups.Any(x => x.GroupId == group.Id))
                            {
                                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                                await _context.CreateAuditLogAsync(auditLog, authenticatedUser);
                                return BadRequest("PermissionError");
                            }

                            var groupPolicy = await _context.GroupPolicies
                                .Where(x => x.GroupId == id)
                                .OrderByDescending(x => x.Ordinal)
                                .FirstOrDefaultAsync();

                            // The ordinal rule matches devices: the group's highest existing
                            // ordinal plus one, or 0 for a group with no links.
                            int ordinal = groupPolicy?.Ordinal + 1 ?? 0;

                            var newGroupPolicy = new GroupPolicy
                            {
                                GroupId = group.Id,
                                PolicyId = policy.Id,
                                Ordinal = ordinal,
                                ModificationTime = DateTime.UtcNow,
                            };

                            _context.GroupPolicies.Add(newGroupPolicy);

                        }

                        break;
                    case "selectedUsers":
                        // Users follow the same pattern: empty entries and unknown ids are
                        // skipped, and the new link gets the user's highest existing ordinal plus
                        // one, or 0.
                        string[] selectedUsers = item.Value.ToString().Split(",");
                        foreach (var userId in selectedUsers)
                        {
                            if (string.IsNullOrEmpty(userId))
                            {
                                continue;
                            }

                            Guid id = Guid.Parse(userId);
                            var user = await _context.Users
                                .FirstOrDefaultAsync(x => x.Id == id);

                            if (user == null)
                            {
                                continue;
                            }

                            var userPolicy = await _context.UserPolicies
                                .Where(x => x.UserId == id)
                                .OrderByDescending(x => x.Ordinal)
                                .FirstOrDefaultAsync();

                            int ordinal = userPolicy?.Ordinal + 1 ?? 0;

                            var newUserPolicy = new UserPolicy
                            {
                                UserId = user.Id,
                                PolicyId = policy.Id,
                                Ordinal = ordinal,
                                ModificationTime = DateTime.UtcNow,
                            };

                            _context.UserPolicies.Add(newUserPolicy);

                        }

                        break;
                }
            }


            // The version row shares the policy's Id and stores the whole request body as version
            // 1, including keys that were skipped or rewritten above.
            PolicyVersion policyVersion = new PolicyVersion
            {
                Id = policy.Id,
                Value = policyJson.ToString(),
                Version = 1
            };

            _context.PolicyVersions.Add(policyVersion);

            // One save commits the policy, its properties, every link row and the version row
            // together.
            await _context.SaveChangesAsync();

            // CheckLocalUpdateServer runs only after the save has completed.
            await CheckLocalUpdateServer();

            // On success the audit entry is logged as Information, with the policy name as its
            // details.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = policy.Name;
            await _context.CreateAuditLogAsync(auditLog, authenticatedUser);

            // Returns 201 pointing at the GetById action, with the new policy's ID in the body.
            return CreatedAtAction(nameof(GetById), new { id = policy.Id }, new { id = policy.Id });
        }
    }
}
