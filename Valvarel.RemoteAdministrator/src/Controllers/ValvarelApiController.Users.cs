using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using Valvarel.RemoteAdministrator.Security;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.RateLimiting;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// Every rejection and every exception writes an error audit entry before the response is
        /// returned. Only a fully saved user is audited as information.
        /// </summary>
        private async Task<IActionResult> PostUserAsync(ApiUser userDto, AuditLog auditLog, string apiKey, bool isAdmin)
        {
            try
            {
                bool errorOccured = await _context.Users.Where(x => !x.IsVisible).AnyAsync(x => x.Name == userDto.Name);
                // Culture must be exactly "tr" or "en" (case-sensitive); any other value,
                // including null, is rejected.
                if (errorOccured || userDto == null || String.IsNullOrEmpty(userDto.Name) || String.IsNullOrEmpty(userDto.Password) || (userDto.Culture != "tr" && userDto.Culture != "en"))
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>("Not a valid request."));
                }

                // A name containing a space splits into more than one part and is rejected before
                // any database lookup; only a single-word name goes on to the uniqueness check.
                errorOccured = userDto.Name.Split(" ").Length > 1;
                if (!errorOccured)
                {
                    // This check spans all users, so a name already held by a visible user is also
                    // refused, not only one held by a hidden user.
                    errorOccured = await _context.Users.AnyAsync(x => x.Name == userDto.Name);
                }

                if (errorOccured)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>($"Name is not valid"));
                }
                else if (userDto.Name.Length > GeneralVariables.NameMaxLength)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>($"Name should have a maximum length of {GeneralVariables.NameMaxLength}"));
                }
                else if (!string.IsNullOrEmpty(userDto.Description) && userDto.Description.Length > GeneralVariables.DescriptionMaxLength)
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<string>($"Description should have a maximum length of {GeneralVariables.DescriptionMaxLength}"));
                }

                // The DTO's password is replaced by its hash before mapping, so the plain text
                // never reaches the stored entity.
                userDto.Password = PasswordHasher.HashPassword(userDto.Password);

                // Server-controlled fields are set after mapping and override anything the mapper
                // copied from the request.
                User user = _mapper.Map<User>(userDto);
                user.UserTokens = new List<UserToken>();
                user.Id = Guid.NewGuid();
                user.WidgetType = GeneralVariables.DefaultWidget;
                user.IsVisible = true;
                user.IsRegisterDeviceEnable = false;

                List<string> invalidPermittedGroupIds = new List<string>();
                // Every requested group must exist with type Normal. Each bad id is collected so the
                // client gets the full list in one response instead of the first failure only.
                if (userDto.PermittedGroupIds != null && userDto.PermittedGroupIds.Any())
                {
                    foreach (Guid permittedGroupId in userDto.PermittedGroupIds)
                    {
                        Group permittedGroup = await _context.Groups.FirstOrDefaultAsync(x => x.Id == permittedGroupId && x.Type == GroupType.Normal);
                        if (permittedGroup == null)
                        {
                            invalidPermittedGroupIds.Add($"Invalid Permitted Group Id: {permittedGroupId}");
                        }
                    }
                }

                if (invalidPermittedGroupIds.Any())
                {
                    await AuditLogError(auditLog, apiKey);
                    return BadRequest(new ApiResponse<List<string>>(invalidPermittedGroupIds));
                }

                // Only admins get login enabled at creation; other users keep the mapped or
                // default value.
                if (isAdmin)
                {
                    user.IsLoginEnable = true;
                }

                await _context.Users.AddAsync(user);

                // Page rights and role are set after the entity is tracked, and the following save
                // persists them. Admins get a fixed page-rights value; other users get the
                // non-admin default.
                if (isAdmin)
                {
                    user.SumOfPageId = PageId.Full;
                    user.Role = UserRole.Administrator;
                }
                else
                {
                    user.SumOfPageId = GeneralVariables.GetNonAdminUser();
                    user.Role = UserRole.User;
                }

                // The first save persists the user row before the permitted-group rows that carry
                // its Id are added.
                await _context.SaveChangesAsync();

                #region PermittedGroupIds

                if (userDto.PermittedGroupIds != null && userDto.PermittedGroupIds.Any())
                {
                    // Only ids that match an existing group are linked here. Missing ids were
                    // already rejected above, so no requested id is dropped at this point.
                    _context.PermittedGroups.AddRange(
                        _context.Groups
                        .Where(x => userDto.PermittedGroupIds.Any(g => g == x.Id))
                        .Select(x => new PermittedGroup(user.Id, null, x.Id))
                    );
                }

                #endregion

                await _context.SaveChangesAsync();

                await AuditLogInformation(auditLog, apiKey, "GET", "Users");

                return Ok(new ApiResponse<ApiUserDto>(_mapper.Map<ApiUserDto>(user)));

            }
            catch (Exception ex)
            {
                await AuditLogError(auditLog, apiKey);
                return BadRequest(ExceptionHandler.GetExceptionMessage(ex, Valvarel.RemoteAdministrator.Extensions.LanguageExtensions.GetLanguageEnum(userDto.Culture)));
            }
        }

#if CUSTOM_REPORT_POST_OTHER_DESIGN
        [HttpPost("Reports")]
        [RequestSizeLimit(1048576)]
        [ProducesResponseType(typeof(ApiResponse<CustomReportDto>), 200)]
        [ProducesResponseType(typeof(ApiResponse<string>), 400)]
        [ProducesResponseType(typeof(ApiResponse<string>), 401)]
        public async Task<IActionResult> PostReportAsync(CustomReportDto reportDto)
        {
            try
            {
                AuditLog auditLog = CreateAuditLogWithInitialInformation(reportDto);

                // Non-admin callers are refused with the deleted-key response before any
                // validation runs.
                if (!isAdmin)
                {
                    await AuditLogApiKeyDeleted(auditLog);
                    return BadRequest(new ApiResponse<ApiKeyDto>(new ApiKeyDto(ApiKeyDeleted)));
                }

                // A report needs a name, a culture and at least one report type.
                if (string.IsNullOrEmpty(reportDto.Name) || string.IsNullOrEmpty(reportDto.Culture) || !reportDto.ReportTypes.Any())
                {
                    await AuditLogError(auditLog, reportDto.ApiKey);
                    return BadRequest(new ApiResponse<string>("Report name can not be null."));
                }

                var server = _mapper.Map<ApiServerTask>(reportDto);
                server.Id = Guid.NewGuid();
                server.CreatedByUserId = Guid.Parse("26cbe85a-80c8-47fe-89c8-2793b992c170");
                server.UpdatedByUserId = Guid.Parse("26cbe85a-80c8-47fe-89c8-2793b992c170");
                server.CreatedDate = DateTimeHelper.DateTimeNow;
                server.UpdatedDate = DateTimeHelper.DateTimeNow;
                // Tasks created through this endpoint are always custom reports, with the session
                // idle timeout set to zero.
                server.TaskType = (int)TaskType.CustomReport;
                server.SessionIdleTimeout = 0;

                // One ReportType row is stored per entry, keyed by the task's ApiKeyId. All rows
                // and the task are written together in the single save below.
                foreach (var reportType in server.ReportTypes)
                {
                    await _context.ReportTypes.AddAsync(new ReportType { ApiKeyId = server.ApiKeyId, ParameterName = reportType.ParameterName, Type = reportType.Type });
                }

                await _context.ServerTasks.AddAsync(server);
                await _context.SaveChangesAsync();

                await AuditLogInformation(auditLog, reportDto.ApiKey, "POST", "Reports");

                return Ok(new ApiResponse<CustomReportDto>(_mapper.Map<CustomReportDto>(server)));
            }
            catch (Exception ex)
            {
                // The audit log created inside the try block is out of scope here, so the error is
                // logged with no log and an empty key, passing the exception instead.
                await AuditLogError(null, "", ex);
                return BadRequest(ExceptionHandler.GetExceptionMessage(ex, Valvarel.RemoteAdministrator.Extensions.LanguageExtensions.GetLanguageEnum(reportDto.Culture)));
            }
        }
#endif
    }
}
