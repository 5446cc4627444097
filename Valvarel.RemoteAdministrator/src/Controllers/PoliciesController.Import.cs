/*
 * Two HTTP endpoints on the policies controller: one parses an uploaded policy file and returns it
 * as a PolicyDto without storing it, rewriting any device-control property along the way; the
 * other lists the policies a caller may compare. Import writes an audit entry with Warning
 * severity for empty or unparsable text and Information on success. The compare endpoint narrows
 * one policy query step by step by visibility, the default admin's ownership and product. It then
 * projects the query through AutoMapper and runs it once at the end.
 */
using System.Data;
using System.Dynamic;
using System.Net.Mime;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Policy = Valvarel.RemoteAdministrator.Models.Policy;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class PoliciesController : Controller
{
    [HttpPost("importPolicy")]
    public async Task<IActionResult> ImportPolicy([FromBody] ImportPolicyDto file)
    {
        // we enable every user to import and export policies redardless of their permission. 
        // No need to check permission
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Import,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.Policy
        };
        
        var user = await this.FindAuthenticatedUserAsync(_context);
        
        // Invalid model state is passed to the input-control helper with the prepared audit log
        // and user, and the helper's response is returned unchanged.
        if (!ModelState.IsValid)
        {
            var inputControlResponse = await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            return inputControlResponse;
        }
        
        // Empty text is rejected before deserialization, so the JSON parser never sees an empty
        // string.
        if (string.IsNullOrEmpty(file.FileText))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }
        
        // Malformed JSON throws here rather than returning null; it is treated as null so an audit
        // entry is written for it.
        ExportImportPolicyDto? importedPolicy;
        try
        {
            importedPolicy = JsonConvert.DeserializeObject<ExportImportPolicyDto>(file.FileText);
        }
        catch (JsonException)
        {
            importedPolicy = null;
        }
        // This branch catches both malformed JSON and text that parses to null, such as the
        // literal null.
        if (importedPolicy == null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return BadRequest();
        }
        
        // data control
        var deviceControlProperty = importedPolicy.Properties.FirstOrDefault(x => x.Name == "EnableDeviceControl");
        if (deviceControlProperty != null)
        {
            // The property value is re-parsed from its string form. The rewrite below runs only
            // when that string contains the mediaTypes key, so a device-control property without
            // it is returned untouched.
            var devicePolicyObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(deviceControlProperty.Value.ToString());
            if (devicePolicyObj != null && deviceControlProperty.Value.ToString().Contains("mediaTypes"))
            {
                // if byte value is not default
                if(devicePolicyObj.MediaTypes != default)
                {
                    if (((MediaType)devicePolicyObj.MediaTypes).HasFlag(MediaType.USB))
                    {
                        devicePolicyObj.MediaTypeList.Add("USB Drives"); // Please do not change. This list is asked by valvarel agent
                        // When USB is enabled, every selected USB media entry is also appended to
                        // the whitelist, after any entries the file already had.
                        if (devicePolicyObj.SelectedUsbMedia.Count > 0)
                        {
                            devicePolicyObj.SelectedUsbMedia.ForEach(eachMedia =>
                            {
                                devicePolicyObj.SelectedWhitelistMedia.Add(eachMedia);
                            });
                        }
                    }
                    if (((MediaType)devicePolicyObj.MediaTypes).HasFlag(MediaType.CDDVD))
                    {
                        devicePolicyObj.MediaTypeList.Add("CD/DVD");
                    }
                    if (((MediaType)devicePolicyObj.MediaTypes).HasFlag(MediaType.Bluetooth))
                    {
                        devicePolicyObj.MediaTypeList.Add("Bluetooth Devices");
                    }
                    if (((MediaType)devicePolicyObj.MediaTypes).HasFlag(MediaType.Wifi))
                    {
                        devicePolicyObj.MediaTypeList.Add("Wireless Ethernet");
                    }
                }

                // Re-serializing with camelCase names stores the object, including the derived
                // labels and whitelist, back into the property that the response returns.
                deviceControlProperty.Value = JsonConvert.SerializeObject(devicePolicyObj, new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });
                _context.SaveChanges();
            }    
        }
        
        // we dont save the policy here. just return it to user.

        var policyObj = new PolicyDto();
        policyObj.Name = importedPolicy.Name;
        policyObj.ProductId = importedPolicy.ProductId;
        policyObj.ProductVersion = importedPolicy.ProductVersion;
        policyObj.Properties = importedPolicy.Properties;

        // On success the uploaded file name is kept as the audit detail.
        auditLog.Details = file.FileName;
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);
        return Ok(policyObj);
    }

    [HttpGet("compare")]
    public async Task<IActionResult> GetPoliciesForCompare()
    {
        var user = await this.FindAuthenticatedUserAsync(_context);
        UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);
        
        // admin check               
        var userHelperRes = await UserHelper.CheckUserAdmin(_context, user.Id);
        // A non-empty message from the admin check means the caller is refused, and that message
        // is returned as a 400 response.
        if (!string.IsNullOrEmpty(userHelperRes.Message))
        {
            return BadRequest(userHelperRes.Message);
        }
        
        // The product filter near the end applies only when this parse yields a non-null id.
        var productId = ObjectParser.ParseGuid(Request.Query["productId"].ToString());

        IQueryable<PolicyDto>? policiesForCompare = null;

        UserHelper.CheckUserPermission(_context, user, PageId.Policies, PageId.Policies);
        // The query is only composed here; it runs in a single round trip at the ToList call
        // below.
        var policies =
            _context.Policies
                .Include(x => x.CreatedByUser)
                .Include(x => x.GroupPolicies)
                .Include(x => x.DevicePolicies)
                .Include(x => x.UserPolicies)
                .AsQueryable();

        // for partner permission check
        var partnerPermittedUserIds = new List<Guid?>();
        try
        {
            // Any exception from the partner lookup becomes a 400 response carrying its message.
            var temp = await UserHelper.GetPartnerPermittedUserIds(_context, Request);
            partnerPermittedUserIds = (List<Guid?>)temp;
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }

        // A non-empty partner list limits results to those creators. Otherwise admins, and
        // permitted users with at least one permitted group, see all policies. Everyone else sees
        // only their own policies, or, for the Partner role, those created by users listed in
        // their PermittedUsers rows.
        if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
        {
            if (!userHelperRes.IsAdmin && (!userHelperRes.IsPermitted || user.PermittedGroups.Count == 0))
            {
                if (user.Role == UserRole.Partner)
                {
                    // Materializing the ids lets the Contains filter below translate into a SQL IN
                    // list.
                    var permittedUsers = _context.PermittedUsers
                        .Where(x => x.UserId == user.Id)
                        .Select(x => x.PermittedUserId)
                        .ToList();
                    policies = policies.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                }
                else
                {
                    policies = policies.Where(x => x.CreatedByUserId == user.Id);
                }
            }
        }
        else
        {
            policies = policies.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
        }

        policiesForCompare = policies.ProjectTo<PolicyDto>(_mapper.ConfigurationProvider);

        // Callers other than the default remote admin do not see policies whose creator name is
        // that admin.
        if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
        {
            // if policy is created by remoteadmin, then remove it from the policylist
            policiesForCompare = policiesForCompare.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
        }

        if (productId != null)
        {
            policiesForCompare = policiesForCompare.Where(x => x.ProductId == productId);
        }
        var list = policiesForCompare.ToList();
        return Ok(list);
    }
}
