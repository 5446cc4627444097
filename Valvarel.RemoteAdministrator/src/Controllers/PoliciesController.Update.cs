/*
 * Updates a stored policy from a PUT request whose JSON body may carry property settings, a name,
 * a product, a product version and device, group and user assignments. The caller is authorized
 * first, then the policy is loaded with its properties and assignments, and each top-level body
 * key is applied in the order it appears. Each detected difference adds a PolicyLogDto to one
 * list, which ends up as the value of a single ChangePolicy property row; assignment changes also
 * add an AssignChange marker row. After the loop, the PolicyVersion snapshot is bumped, the policy
 * is stamped, changes are saved, CheckLocalUpdateServer runs and an Information audit entry is
 * written. Each early return writes the audit entry with Error or Warning severity instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class PoliciesController : Controller
    {

        #region Methods
        [HttpPut("{id}")]
        public async Task<IActionResult> Put(Guid id, [FromBody] dynamic policyDto)
        {
            // The audit entry is built before any check so that every exit path below can record
            // it, with only its severity (and details on success) filled in later.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Update,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Policy
            };

            // The authenticated user is needed for the permission checks, for ModifedByUserId on
            // every log entry and for writing the audit entry.
            var user = await this.FindAuthenticatedUserAsync(_context);

            // Gate for the Policies page. The audit entry is passed along so that the helper can
            // record the attempt with it.
            UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Undefined, auditLog);
            
            // The policy is loaded with its properties and its device and group assignments, so
            // those rows are tracked by the context when they are edited or removed below.
            var p = await _context.Policies.Include(x => x.PolicyProperties).Include(x => x.DevicePolicies).Include(x => x.GroupPolicies).FirstOrDefaultAsync(x => x.Id == id);
            if (p == null)
            {
                // An unknown id is audited as Error and answered with 404 before the body is read.
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            var properties = p.PolicyProperties.ToList();
            
            // The returned IsAdmin, IsPermitted and Message values drive the permission branch
            // below and the per-group check inside the selectedGroups handling.
            var userHelperResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            await UserHelper.IsTheUserChangingTheirOwnCreation(_context, user, p.CreatedByUserId, userHelperResponse, auditLog);
            
            // The dynamic body is treated as a JSON object. ToObject turns its top-level keys into
            // a dictionary, and nested objects stay as JObject values, which the cast on the
            // properties entry relies on.
            JObject jObject = policyDto;
            var dict = jObject.ToObject<Dictionary<string, object>>();
            
            // A caller who is neither admin nor permitted may only edit a policy they created, and
            // every id list they send is first passed to the assignment helpers.
            if (!userHelperResponse.IsAdmin && !userHelperResponse.IsPermitted)
            {
                if (p.CreatedByUserId != user.Id)
                {
                    // Someone else's policy is refused with a Warning audit entry and a
                    // PermissionError response before anything is changed.
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }

                // Only the three assignment keys are checked here. Each value is split on commas
                // without dropping empty entries, the same way the update loop below splits them.
                foreach (var item in dict)
                {
                    switch (item.Key)
                    {
                        case "selectedDevices":
                            // The trailing true distinguishes device ids from the group ids
                            // checked on the next case, although both go through
                            // CheckUserPermittedGroupAsync.
                            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, null, item.Value?.ToString().Split(",", StringSplitOptions.None), true);
                            break;
                        case "selectedGroups":
                            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, null, item.Value?.ToString().Split(",", StringSplitOptions.None));
                            break;
                        case "selectedUsers":
                            await UserHelper.CheckPermittedUserAsync(_context, user, auditLog, item.Value?.ToString().Split(",", StringSplitOptions.None));
                            break;
                    }
                }
            }
            
            // State shared across the whole key loop. logs collects the change entries. log is the
            // one ChangePolicy row that receives them. policyProperty is the one AssignChange
            // marker. The two flags make sure each row is initialised at most once.
            var logs = new List<PolicyLogDto>();
            var log = new PolicyProperty();
            var policyProperty = new PolicyProperty();
            var policyChangeFlag = false;
            var isLogEntry = true;
            
            // Keys are applied in body order, and keys matching none of the branches below are
            // ignored.
            foreach (var item in dict)
            {
                if (item.Key == "properties")
                {
                    // The properties value must be a JSON object; each of its keys names one
                    // policy property.
                    var propertiesObject = (JObject)item.Value;
                    var objects = propertiesObject.ToObject<Dictionary<string, object>>();
                    foreach (var obj in objects)
                    {
                        // Entries for which GetPolicyProperty yields null are skipped. The result
                        // supplies the Value and State compared with the stored row.
                        var property = GetPolicyProperty(obj.Value);
                        if (property == null)
                        {
                            continue;
                        }
                            
                        // The client's key is upper-cased at its first character with a fixed
                        // culture, so it can be compared with the PascalCase stored names used
                        // below regardless of the server's culture.
                        var prop = new
                        {
                            name = obj.Key.FirstCharToUpper(new CultureInfo("en-US"))
                        };
                            
                        // ChangePolicy is the name of the change-log row this method writes
                        // itself, so a client-supplied entry with that name is never stored.
                        // WhiteList and BlackList entries are also skipped on this path.
                        if (prop.name == "ChangePolicy" || prop.name == "WhiteList" || prop.name == "BlackList")
                        {
                            continue;
                        }

                        #region EnableDeviceControl
                        if (prop.name == "EnableDeviceControl")
                        {
                            // The device-control value is rewritten before comparison, so that
                            // only MIME types known to the database are kept.
                            var enableDevice = JsonConvert.DeserializeObject<EnableDeviceControlDto>(property.Value.ToString());

                            if (enableDevice == null)
                            {
                                continue;
                            }

                            // All known MIME type strings are loaded once and then matched in
                            // memory against every type in every group.
                            var types = await _context.MimeTypes.Select(x => x.MimeType).ToListAsync();
                            foreach (var mimeType in enableDevice.MimeTypes)
                            {
                                foreach (var m in mimeType.Types)
                                {
                                    if (types.Any(x => x == m))
                                    {
                                        continue;
                                    }

                                    // If an unknown type is the only one in its group, the whole
                                    // group is dropped. Otherwise only that type is removed. For
                                    // example, a group holding one known and one unknown type
                                    // keeps just the known one.
                                    if (mimeType.Types.Count == 1)
                                    {
                                        enableDevice.MimeTypes = enableDevice.MimeTypes.Where(x => x != mimeType).ToList();
                                    }
                                    else
                                    {
                                        mimeType.Types = mimeType.Types.Where(x => x != m).ToList();
                                    }

                                    // The cleaned settings are serialized back with camelCase
                                    // property names, so the stored value uses the same casing as
                                    // a camelCase request body.
                                    property.Value = JsonConvert.SerializeObject(enableDevice, new JsonSerializerSettings()
                                    {
                                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                                    });

                                    await _context.SaveChangesAsync();
                                }
                            }
                        }
                        #endregion EnableDeviceControl

                        #region UpdateSettings
                        if (prop.name == "SchedulableUpdateSettings")
                        {
                            // Only the five scheduling fields are carried over, so any other
                            // fields in the incoming update settings are left out of the stored
                            // value.
                            var updateSettings = JsonConvert.DeserializeObject<UpdateSettingsDto>(property.Value.ToString());
                            if (updateSettings == null)
                            {
                                continue;
                            }

                            var settings = new
                            {
                                updateSettings.Type,
                                updateSettings.WeekType,
                                updateSettings.Day,
                                updateSettings.Hour,
                                updateSettings.Minute
                            };

                            // Default serializer settings are used here, so these field names keep
                            // their C# casing, unlike the camelCase device-control value above.
                            var str = JsonConvert.SerializeObject(settings);

                            property.Value = str;
                        }
                        #endregion UpdateSettings

                        // Existence is looked up by the normalised name within this policy. A
                        // match is updated in place, and no match creates a new row in the else
                        // branch below.
                        var exists = await _context.PolicyProperties.FirstOrDefaultAsync(x => x.Name == prop.name && x.PolicyId == p.Id);
                        {
                            if (exists != null)
                            {
                                // A row counts as changed when either its state or its value text
                                // differs. An identical resubmission produces no log entry and no
                                // write.
                                if (exists.State != property.State || exists.Value != property.Value.ToString())
                                {
                                    // This entry is used for the media-type list difference and
                                    // for any non-device-control property. The device-control
                                    // sections below create their own name-only entries.
                                    var dto = new PolicyLogDto
                                    {
                                        ModificationTime = DateTime.Now,
                                        ModifedByUserId = user.Id
                                    };

                                    #region EnableDeviceControl
                                    // Device control is compared section by section, so a change
                                    // to one part is logged under its own name instead of as one
                                    // large before-and-after JSON blob.
                                    if (exists.Name == "EnableDeviceControl")
                                    {
                                        var oldEnableDevice = JsonConvert.DeserializeObject<EnableDeviceControlDto>(exists.Value);
                                        var newEnableDevice = JsonConvert.DeserializeObject<EnableDeviceControlDto>(property.Value.ToString());

                                        // Each section is serialized to JSON and hashed within
                                        // this process. Equal text gives equal hashes, so this
                                        // detects any change in the serialized content, including
                                        // a change in order.
                                        var medWhite = JsonConvert.SerializeObject(oldEnableDevice.SelectedWhitelistMedia).GetHashCode();
                                        var medWhiteNew = JsonConvert.SerializeObject(newEnableDevice.SelectedWhitelistMedia).GetHashCode();

                                        if (medWhite != medWhiteNew)
                                        {
                                            var logMedWhite = new PolicyLogDto
                                            {
                                                ModificationTime = DateTime.Now,
                                                ModifedByUserId = user.Id,
                                                Name = "MediaWhitelist"
                                            };
                                            // The first change of the request assigns the
                                            // ChangePolicy row its id, name and policy. Later
                                            // changes only add entries to logs.
                                            if (isLogEntry)
                                            {
                                                isLogEntry = false;
                                                log.Id = Guid.NewGuid();
                                                log.Name = "ChangePolicy";
                                                log.PolicyId = p.Id;
                                            }

                                            // Whitelist, blacklist and MIME type changes are
                                            // logged by name only, without old or new values.
                                            logs.Add(logMedWhite);
                                            exists.State = property.State;
                                            exists.Value = property.Value.ToString();
                                        }
                                        
                                        var medBlack = JsonConvert.SerializeObject(oldEnableDevice.SelectedBlacklistMedia).GetHashCode();
                                        var medBlackNew = JsonConvert.SerializeObject(newEnableDevice.SelectedBlacklistMedia).GetHashCode();

                                        if (medBlack != medBlackNew)
                                        {
                                            var logMedBlack = new PolicyLogDto
                                            {
                                                ModificationTime = DateTime.Now,
                                                ModifedByUserId = user.Id,
                                                Name = "MediaBlacklist"
                                            };
                                            if (isLogEntry)
                                            {
                                                isLogEntry = false;
                                                log.Id = Guid.NewGuid();
                                                log.Name = "ChangePolicy";
                                                log.PolicyId = p.Id;
                                            }

                                            logs.Add(logMedBlack);
                                            exists.State = property.State;
                                            exists.Value = property.Value.ToString();
                                        }
                                        
                                        var mimeTypes = JsonConvert.SerializeObject(oldEnableDevice.MimeTypes).GetHashCode();
                                        var mimeTypesNew = JsonConvert.SerializeObject(newEnableDevice.MimeTypes).GetHashCode();

                                        if (mimeTypes != mimeTypesNew)
                                        {
                                            var logMimeType = new PolicyLogDto
                                            {
                                                ModificationTime = DateTime.Now,
                                                ModifedByUserId = user.Id,
                                                Name = "MimeType"
                                            };
                                            if (isLogEntry)
                                            {
                                                isLogEntry = false;
                                                log.Id = Guid.NewGuid();
                                                log.Name = "ChangePolicy";
                                                log.PolicyId = p.Id;
                                            }

                                            logs.Add(logMimeType);
                                            exists.State = property.State;
                                            exists.Value = property.Value.ToString();
                                        }
                                        
                    
                                        // The media type lists are sorted before hashing, so a
                                        // change of order alone is not logged. For example, b,a
                                        // and a,b both serialize as the sorted list a,b.
                                        var mediaTypeList = JsonConvert.SerializeObject(oldEnableDevice.MediaTypeList.OrderBy(x => x)).GetHashCode();
                                        var mediaTypeListNew = JsonConvert.SerializeObject(newEnableDevice.MediaTypeList.OrderBy(x => x)).GetHashCode();
                    
                                        if (mediaTypeList != mediaTypeListNew)
                                        {
                                            dto.Name = exists.Name;
                                            // The lists are logged as comma-and-space joined text.
                                            // For example, entries usb and cd become the text usb,
                                            // cd.
                                            dto.OldValue.Value = string.Join(", ", oldEnableDevice.MediaTypeList);
                                            dto.OldValue.State = exists.State;
                                            dto.NewValue.Value = string.Join(", ", newEnableDevice.MediaTypeList);
                                            dto.NewValue.State = property.State;
                    
                                            if (isLogEntry)
                                            {
                                                isLogEntry = false;
                                                log.Id = Guid.NewGuid();
                                                log.Name = "ChangePolicy";
                                                log.PolicyId = p.Id;
                                            }
                    
                                            logs.Add(dto);
                                            exists.State = property.State;
                                            exists.Value = property.Value.ToString();
                                        }

                                        // The stored row takes the new state and value even when
                                        // none of the four compared sections differ, for example
                                        // when only the state or an uncompared field changed. In
                                        // that case no entry is logged.
                                        exists.State = property.State;
                                        exists.Value = property.Value.ToString();
                                    }
                                    #endregion EnableDeviceControl
                                    else
                                    {
                                        // Any other property is logged with its full old and new
                                        // value and state, taken before the row is overwritten.
                                        dto.Name = exists.Name;
                                        dto.OldValue.Value = exists.Value;
                                        dto.OldValue.State = exists.State;
                                        dto.NewValue.Value = property.Value.ToString();
                                        dto.NewValue.State = property.State;

                                        if (isLogEntry)
                                        {
                                            isLogEntry = false;
                                            log.Id = Guid.NewGuid();
                                            log.Name = "ChangePolicy";
                                            log.PolicyId = p.Id;
                                        }

                                        logs.Add(dto);
                                        exists.State = property.State;
                                        exists.Value = property.Value.ToString();
                                    }
                                }
                            }
                            else
                            {
                                // UpdateServers and ApplicationForMobiles are not created when
                                // their incoming value is empty. An existing row with those names
                                // is still compared and updated above.
                                if ((prop.name == "UpdateServers" && string.IsNullOrEmpty(property.Value.ToString())) || (prop.name == "ApplicationForMobiles" && string.IsNullOrEmpty(property.Value.ToString())))
                                {
                                    continue;
                                }
                                
                                // Type records the runtime type name of the incoming value. For
                                // example, a string value is stored with the type name
                                // System.String.
                                exists = new PolicyProperty
                                {
                                    Id = Guid.NewGuid(),
                                    Name = prop.name,
                                    PolicyId = p.Id,
                                    Value = property.Value.ToString(),
                                    State = property.State,
                                    Type = property.Value.GetType().FullName
                                };
                                
                                _context.PolicyProperties.Add(exists);

                                if (exists.Value == property.Value.ToString() && (exists.State == property.State || exists.Name == "ClientRestrictionPasswordPlaces"))
                                {
                                    continue;
                                }
                                    
                                // The old and new sides of this entry are both taken from the row
                                // just created.
                                var dto = new PolicyLogDto
                                {
                                    ModificationTime = DateTime.Now,
                                    ModifedByUserId = user.Id,
                                    Name = exists.Name,
                                    OldValue =
                                    {
                                        Value = exists.Value,
                                        State = exists.State
                                    },
                                    NewValue =
                                    {
                                        Value = property.Value.ToString(),
                                        State = property.State
                                    }
                                };

                                if (isLogEntry)
                                {
                                    isLogEntry = false;
                                    log.Id = Guid.NewGuid();
                                    log.Name = "ChangePolicy";
                                    log.PolicyId = p.Id;
                                }

                                logs.Add(dto);
                                exists.State = property.State;
                                exists.Value = property.Value.ToString();
                            }
                        }
                    }

                    // The properties key ends here, so the AssignChange block at the bottom of the
                    // loop does not run for it.
                    continue;
                }
                else if (item.Key == "name")
                {
                    // The previous name is kept so that a rename can be logged with both values.
                    var name = p.Name;
                    if (item.Value == null)
                    {
                        // A null name is stored as a single space and not logged. The continue
                        // also skips the AssignChange block at the bottom of the loop.
                        p.Name = " ";
                        continue;
                    }

                    p.Name = item.Value.ToString();
                    
                    if (name != p.Name)
                    {
                        var dto = new PolicyLogDto
                        {
                            ModificationTime = DateTime.Now,
                            ModifedByUserId = user.Id,
                            Name = "PolicyName",
                            OldValue =
                            {
                                Value = name
                            },
                            NewValue =
                            {
                                Value = p.Name
                            }
                        };
                                
                        if (isLogEntry)
                        {
                            isLogEntry = false;
                            log.Id = Guid.NewGuid();
                            log.Name = "ChangePolicy";
                            log.PolicyId = p.Id;
                        }

                        logs.Add(dto);
                    }
                }
                else if (item.Key == "product")
                {
                    var oldProductId = p.ProductId;
                    // The product value must be a GUID string, or Guid.Parse throws and the
                    // request ends before the final save.
                    p.ProductId = Guid.Parse(item.Value.ToString());
                    
                    if (oldProductId != p.ProductId)
                    {
                        // Product changes are logged with the names returned by
                        // ProductInfo.FindById for the old and new ids, not with the raw ids.
                        var dto = new PolicyLogDto
                        {
                            ModificationTime = DateTime.Now,
                            ModifedByUserId = user.Id,
                            Name = "Product",
                            OldValue =
                            {
                                Value = ProductInfo.FindById(oldProductId).Name
                            },
                            NewValue =
                            {
                                Value = ProductInfo.FindById(p.ProductId).Name
                            }
                        };

                        if (isLogEntry)
                        {
                            isLogEntry = false;
                            log.Id = Guid.NewGuid();
                            log.Name = "ChangePolicy";
                            log.PolicyId = p.Id;
                        }

                        logs.Add(dto);
                    }
                }
                else if (item.Key == "productVersion")
                {
                    var oldProductVersion = p.ProductVersion;
                    
                    // Unlike the name, a null version is stored as null, and changing to or from
                    // null is logged because the string comparison below sees the difference.
                    if (item.Value == null)
                    {
                        p.ProductVersion = null;
                    }
                    else
                    {
                        p.ProductVersion = item.Value.ToString();
                    }
                    
                    if (oldProductVersion != p.ProductVersion)
                    {
                        var dto = new PolicyLogDto
                        {
                            ModificationTime = DateTime.Now,
                            ModifedByUserId = user.Id,
                            Name = "ProductVersion",
                            OldValue =
                            {
                                Value = oldProductVersion
                            },
                            NewValue =
                            {
                                Value = p.ProductVersion
                            }
                        };

                        if (isLogEntry)
                        {
                            isLogEntry = false;
                            log.Id = Guid.NewGuid();
                            log.Name = "ChangePolicy";
                            log.PolicyId = p.Id;
                        }
                        
                        logs.Add(dto);
                    }
                }
                else if (item.Key == "selectedDevices")
                {
                    var different = false;
                    // old is a deferred query. Its Count and Any below run against the database,
                    // where the removals marked on the next line are still pending until
                    // SaveChangesAsync, so they see the assignments as they were before this
                    // request.
                    var old = _context.DevicePolicies.Where(x => x.PolicyId == id);
                    // The assignment set is replaced wholesale: every existing row for this policy
                    // is marked for removal, and a row is added for each id in the body.
                    _context.DevicePolicies.RemoveRange(
                        _context.DevicePolicies.Where(x => x.PolicyId == id));
                    var str = new string[0];
                    // An empty value means no assignments. Splitting keeps empty entries, so for
                    // example the text a,,b yields three parts, and the empty part is skipped
                    // below.
                    if (item.Value.ToString() != "")
                    {
                        str = item.Value.ToString().Split(",", StringSplitOptions.None);
                    }

                    foreach (var id1 in str)
                    {
                        if (string.IsNullOrEmpty(id1))
                        {
                            continue;
                        }
                        
                        var deviceId = Guid.Parse(id1);

                        var device = await _context.Devices.FirstOrDefaultAsync(x => x.Id == deviceId);

                        // Ids that match no device are ignored.
                        if (device == null)
                        {
                            continue;
                        }
                        
                        // The new row is placed after the device's highest existing ordinal across
                        // all its policies. For example, existing ordinals 0 and 2 give 3, and a
                        // device with no rows gets 0.
                        var deviceRow = await _context.DevicePolicies.Where(x => x.DeviceId == deviceId).OrderByDescending(x => x.Ordinal)
                            .FirstOrDefaultAsync();
                        var nextOrdinal = deviceRow != null ? deviceRow.Ordinal + 1 : 0;
                        
                        var devicePolicy = new DevicePolicy
                        {
                            CreatedByUserId = p.CreatedByUserId,
                            DeviceId = device.Id,
                            PolicyId = p.Id,
                            Ordinal = nextOrdinal,
                            ModificationTime = DateTime.UtcNow
                        };

                        // For Android and iOS devices, the properties object from this same
                        // request body is pushed using the device token.
                        if (device.PlatformType == DevicePlatform.Android || device.PlatformType == DevicePlatform.Ios)
                        {
                            SendMobilePush.PushPolicies(device.PlatformType == DevicePlatform.Android ? ValvarelOperatingSystem.Android : ValvarelOperatingSystem.iOS, device.DeviceToken, dict["properties"]);
                        }

                        _context.DevicePolicies.Add(devicePolicy);
                    }

                    // When the old and new counts match, any id that is not among the old
                    // assignments marks the set as different. For example, old A,B and new A,C
                    // have equal counts but C is new.
                    if (str.Count() == old.Count())
                    {
                        foreach (var id1 in str)
                        {
                            var deviceId = Guid.Parse(id1);
                            if (!old.Any(x => x.DeviceId == deviceId))
                            {
                                different = true;
                            }
                        }
                    }

                    // When the set changed in count or membership, the shared AssignChange marker
                    // is filled in, and the flag keeps later assignment keys from filling it in
                    // again.
                    if ((str.Count() != old.Count() || different) && !policyChangeFlag)
                    {
                        policyProperty.Id = Guid.NewGuid();
                        policyProperty.Name = "AssignChange";
                        policyProperty.PolicyId = p.Id;
                        policyProperty.Value = "";
                        policyProperty.Type = policyProperty.Value.GetType().FullName;
                        policyChangeFlag = true;
                    }
                }
                else if (item.Key == "selectedGroups")
                {
                    var different = false;
                    var old = _context.GroupPolicies.Where(x => x.PolicyId == id);
                    // Group assignments follow the same replace-and-compare pattern as devices,
                    // with extra permission checks for each group found.
                    _context.GroupPolicies.RemoveRange(_context.GroupPolicies.Where(x => x.PolicyId == id));
                    var str = new string[0];
                    if (item.Value.ToString() != "")
                    {
                        str = item.Value.ToString().Split(",", StringSplitOptions.None);
                    }

                    foreach (var id1 in str)
                    {
                        if (string.IsNullOrEmpty(id1))
                        {
                            continue;
                        }
                        
                        var groupId = Guid.Parse(id1);

                        var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == groupId);

                        if (group == null)
                        {
                            continue;
                        }
                        
                        // A non-empty message from the admin check rejects the request, but only
                        // once a body id matches an existing group. The response returns before
                        // the final SaveChangesAsync.
                        if (!string.IsNullOrEmpty(userHelperResponse.Message))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, user);
                            return BadRequest(userHelperResponse.Message);
                        }

                        // Callers who are neither admin nor permitted can only assign groups
                        // listed in their own PermittedGroups.
                        if (!userHelperResponse.IsAdmin && !userHelperResponse.IsPermitted && !user.PermittedGroups.Any(x => x.GroupId == groupId))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            await _context.CreateAuditLogAsync(auditLog, user);
                            return BadRequest("PermissionError");
                        }

                        // The ordinal is computed per group in the same way as for devices: one
                        // above that group's highest ordinal, or 0 if the group has none.
                        var groupRow = await _context.GroupPolicies.Where(x => x.GroupId == groupId).OrderByDescending(x => x.Ordinal)
                            .FirstOrDefaultAsync();
                        var nextOrdinal = groupRow != null ? groupRow.Ordinal + 1 : 0;
                        var groupPolicy = new GroupPolicy
                        {
                            CreatedByUserId = p.CreatedByUserId,
                            GroupId = group.Id,
                            PolicyId = p.Id,
                            Ordinal = nextOrdinal,
                            ModificationTime = DateTime.UtcNow
                        };
                        _context.GroupPolicies.Add(groupPolicy);
                    }

                    if (str.Count() == old.Count())
                    {
                        foreach (var id1 in str)
                        {
                            var groupId = Guid.Parse(id1);
                            if (!old.Any(x => x.GroupId == groupId))
                            {
                                different = true;
                            }
                        }
                    }
                    
                    if ((str.Count() != old.Count() || different) && !policyChangeFlag)
                    {
                        policyProperty.Id = Guid.NewGuid();
                        policyProperty.Name = "AssignChange";
                        policyProperty.PolicyId = p.Id;
                        policyProperty.Value = "";
                        policyProperty.Type = policyProperty.Value.GetType().FullName;
                        policyChangeFlag = true;
                    }
                }
                else if (item.Key == "selectedUsers")
                {
                    var different = false;
                    var old = _context.UserPolicies.Where(x => x.PolicyId == id);
                    // User assignments follow the same replace-and-compare pattern. For callers
                    // who are neither admin nor permitted, these ids were already passed to
                    // CheckPermittedUserAsync before this loop.
                    _context.UserPolicies.RemoveRange(_context.UserPolicies.Where(x => x.PolicyId == id));
                    var str = new string[0];
                    if (item.Value.ToString() != "")
                    {
                        str = item.Value.ToString().Split(",", StringSplitOptions.None);
                    }

                    foreach (var id1 in str)
                    {
                        if (string.IsNullOrEmpty(id1))
                        {
                            continue;
                        }
                        
                        var userId = Guid.Parse(id1);

                        var paramUser = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId);

                        if (paramUser == null)
                        {
                            continue;
                        }

                        // The ordinal is computed per user, one above that user's highest existing
                        // ordinal, or 0 for a user without rows.
                        var userRow = await _context.UserPolicies.Where(x => x.UserId == userId).OrderByDescending(x => x.Ordinal).FirstOrDefaultAsync();
                        var nextOrdinal = userRow != null ? userRow.Ordinal + 1 : 0;
                        var userPolicy = new UserPolicy
                        {
                            CreatedByUserId = p.CreatedByUserId,
                            UserId = paramUser.Id,
                            PolicyId = p.Id,
                            Ordinal = nextOrdinal,
                            ModificationTime = DateTime.UtcNow
                        };
                        _context.UserPolicies.Add(userPolicy);
                    }

                    if (str.Count() == old.Count())
                    {
                        foreach (var id1 in str)
                        {
                            var userId = Guid.Parse(id1);
                            if (!old.Any(x => x.UserId == userId))
                            {
                                different = true;
                            }
                        }
                    }
                    
                    if ((str.Count() != old.Count() || different) && !policyChangeFlag)
                    {
                        policyProperty.Id = Guid.NewGuid();
                        policyProperty.Name = "AssignChange";
                        policyProperty.PolicyId = p.Id;
                        policyProperty.Value = "";
                        policyProperty.Type = policyProperty.Value.GetType().FullName;
                        policyChangeFlag = true;
                    }
                }

                // The marker is added to the policy and the context only after an assignment key
                // has set the flag.
                if (policyChangeFlag)
                {
                    p.PolicyProperties.Add(policyProperty);
                    _context.PolicyProperties.Add(policyProperty);
                }
            }
            
            // The version row shares the policy's id. An existing row has its counter increased by
            // one, and a missing row starts at 1. In both cases it stores the raw request body as
            // text.
            var polVersion = await _context.PolicyVersions.FirstOrDefaultAsync(x => x.Id == id);
            if (polVersion != null)
            {
                polVersion.Version = polVersion.Version + 1;
                polVersion.ModificationTime = DateTime.UtcNow;
                polVersion.Value = jObject.ToString();
            }
            else
            {
                polVersion = new PolicyVersion
                {
                    Id = id,
                    Value = jObject.ToString(),
                    Version = 1
                };
                _context.PolicyVersions.Add(polVersion);
            }
            

            // All collected entries are stored together as one JSON array in the ChangePolicy row,
            // so a single request yields a single change-log row.
            log.Value = JsonConvert.SerializeObject(logs).ToString();
            log.Type = log.Value.GetType().FullName;

            p.PolicyProperties.Add(log);
            _context.PolicyProperties.Add(log);
            
            p.ModificationTime = DateTime.UtcNow;
            // Version is a 14-digit UTC timestamp string ordered from year to second. It is read
            // from the clock separately from ModificationTime on the line above.
            p.Version = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            
            // This save commits the property edits, assignment replacements, marker, log row and
            // version snapshot together.
            await _context.SaveChangesAsync();

            await CheckLocalUpdateServer();

            // The successful update is audited as Information with the policy's current name as
            // details.
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = p.Name;
            await _context.CreateAuditLogAsync(auditLog, user);

            // The response is 201 with a location pointing at GetById for the same id and a body
            // holding only that id.
            return CreatedAtAction(nameof(GetById), new { id = p.Id }, new { id = p.Id });
        }
        #endregion Methods
    }
}
