/*
 * An ASP.NET Core controller that reads, updates, creates and deletes file descriptor entries
 * under the api/files/whitelist route. Each action hands a lambda to
 * HttpResponseMethodsFor.DataAccessMethod, which supplies a data context, an audit log, the
 * request payload as paramArray and a logger, and each lambda builds its reply with GetOkResponse
 * or GetErrorResponse, passing the audit log along. PUT and POST first resolve the calling
 * administrator from the authorization token and bind the audit log. They then check that a file
 * hash is present only for the FilenameAndSignature rule type, persist through
 * FilelistEntryPublicRepository, and adjust the related device and group list entries according to
 * the Accepted flag. POST also inserts or updates the hash-keyed FileWhitelistEntries rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Class-level attributes make every action require an authenticated caller, hide the
    /// controller from API exploration and apply the "default" rate-limiting policy; the write
    /// actions add a role requirement on top of this.
    /// </summary>
    [Authorize]
    [Route("api/files/whitelist")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class FileWhitelistController : Controller
    {
        #region GET
        /// <summary>
        /// Gets the file descriptor
        /// </summary>
        /// <param name="uniqueId">File descriptor identifier</param>
        /// <returns>Action result with the file descriptor</returns>
        [HttpGet]
        [Route("{uniqueId}")]
        public async Task<IActionResult> LoadAsync(Guid uniqueId)
        {
            // GET passes no payload, so the lambda takes the id from the closure rather than from
            // paramArray.
            return await HttpResponseMethodsFor.DataAccessMethod(HttpContext, HttpMethod.GET, null, async (context, auditLog, paramArray, logger) =>
            {
                FilelistEntryDto whitelistEntry;
                var filelistEntryPublicRepository = FilelistEntryPublicRepository.CreateInstance(context.Database);
                // The repository lookup receives the current HttpContext, and a null result is the
                // only case that produces the not-found reply below.
                whitelistEntry = await filelistEntryPublicRepository.ReadAsync(uniqueId, this.HttpContext);
                if (whitelistEntry == null)
                {
                    // The error reply receives the audit log and context, so a failed lookup is
                    // recorded the same way as other errors.
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.NotFound, message: Resources.FILE_DESCRIPTOR_NOT_FOUND);
                }
                // On success, the DTO exactly as read from the repository is returned to the
                // caller.
                return HttpResponseMethodsFor.GetOkResponse(auditLog, whitelistEntry);
            });
        }

        #endregion GET

        #region PUT
        /// <summary>
        /// Updates file descriptor
        /// </summary>
        /// <param name="value">File descriptor</param>
        /// <returns>Action result with updated file descriptor</returns>
        [HttpPut]
        [Authorize(Roles = Models.Role.USER_ADMINISTRATORS)]
        public async Task<IActionResult> ModifyAsync([FromBody]FilelistEntryDto value)
        {
            // A missing body is only written to the file log as an ArgumentNullException; the
            // method does not return here and continues into DataAccessMethod.
            if (value == null)
            {
                FileLogger.GetLogger().Log(Common.LogContext.FileLogEntryType.Error, new ArgumentNullException(nameof(value)));
            }
            // The DTO is passed as the payload, and the lambda reads it back from paramArray[0].
            return await HttpResponseMethodsFor.DataAccessMethod(HttpContext, HttpMethod.PUT, value, async (context, auditLog, paramArray, logger) =>
            {
                FilelistEntryDto valueParam = (FilelistEntryDto)paramArray[0];
                // The administrator is looked up from the bearer token in the data context; if no
                // user matches, the request ends with 403 before anything is written or validated.
                User administrator = await UserExtension.GetUserAsync(context, HttpContext.GetAuthorizationToken());
                if (administrator == null)
                {
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.Forbidden);
                }

                UserHelperResponse admin = administrator.ToHelperResponse();
                // FirstOrDefaultAsync over Guid values yields Guid.Empty when no device lists an
                // entry with this id.
                Guid deviceUniqueId = await context.Devices.Where(d => d.FilelistEntries.Any(f => f.UniqueId.Equals(valueParam.UniqueId))).Select(d => d.UniqueId).FirstOrDefaultAsync();
                // The audit log is bound to the first of the administrator's devices whose id
                // equals the device owning this entry; if no device owns it, the lookup yields an
                // empty Guid, and if the administrator has no matching device, no device is bound
                // to the audit log.
                auditLog.SetValues(administrator.Devices.FirstOrDefault(d => d.UniqueId.Equals(deviceUniqueId)), $"modified file descriptor {valueParam.UniqueId}", false);
                //Validation
                if (valueParam.RuleType == RuleType.FilenameAndSignature && string.IsNullOrEmpty(valueParam.FileHash))
                {
                    // Validation pairs rule type and hash: FilenameAndSignature with a null or
                    // empty FileHash gets 400 here. Both checks run before the repository is
                    // touched, so a rejected request changes no data.
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.BadRequest, message: Resources.A_FILE_ENTRY_MUST_CONTAIN_A_FILE_SIGNATURE);
                }
                else if (valueParam.RuleType != RuleType.FilenameAndSignature && !string.IsNullOrEmpty(valueParam.FileHash))
                {
                    // Any other rule type that carries a non-empty FileHash is rejected with 400,
                    // so a hash is present only for FilenameAndSignature entries.
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.BadRequest, message: Resources.A_FILE_ENTRY_MUST_NOT_CONTAIN_A_FILE_SIGNATURE);
                }
                var filelistEntryPublicRepository = FilelistEntryPublicRepository.CreateInstance(context.Database);
                // The entry is updated first and then read back, so modifiedEntry.Description used
                // below reflects the stored state rather than only the request body.
                await filelistEntryPublicRepository.UpdateAsync(valueParam, HttpContext, Request);
                FilelistEntryDto modifiedEntry = await filelistEntryPublicRepository.ReadAsync(valueParam.UniqueId, HttpContext);

                // Accepting the entry clears its per-device and per-group list records so they no
                // longer hold it as not accepted.
                if (valueParam.Accepted)
                {
                    // Only device records with no WhenWasLeave value are selected, so records
                    // already closed stay untouched.
                    List<DeviceBlackAndWhiteEntry> deviceEntries = await context.DeviceBlackAndWhiteEntries.Where(d => d.MessageUniqueId == valueParam.UniqueId && d.WhenWasLeave == null).ToListAsync();
                    foreach (DeviceBlackAndWhiteEntry deviceEntry in deviceEntries)
                    {
                        // Each repository instance is scoped to one device and the
                        // DEVICE_FILE_WHITELIST list, so one is created per record and removes
                        // that message id from that device only.
                        await DeviceBlackAndWhiteEntryPublicRepository.CreateInstance(context.Database, deviceEntry.DeviceUniqueId, Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST).RemoveForListAsync(new Guid[] { deviceEntry.MessageUniqueId });
                    }
                    // Group records are matched on message id alone, with no time filter, before
                    // each is removed through a repository scoped to its group.
                    List<GroupBlackAndWhiteEntry> groupEntries = await context.GroupBlackAndWhiteEntries.Where(g => g.MessageUniqueId == valueParam.UniqueId).ToListAsync();
                    foreach (GroupBlackAndWhiteEntry groupEntry in groupEntries)
                    {
                        await GroupBlackAndWhiteEntryPublicRepository.CreateInstance(context.Database, groupEntry.GroupUniqueId, Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST).RemoveForListAsync(new Guid[] { groupEntry.MessageUniqueId });
                    }
                }
                else if (!value.Accepted)
                {
                    // One timestamp is taken so that every record closed in this request gets the
                    // same UntilWhen.
                    DateTime now = DateTime.Now;
                    // For each device record still open, a new non-accepted record is added that
                    // keeps the original SinceWhen, ends at now and takes its name from the
                    // re-read entry.
                    List<DeviceBlackAndWhiteEntry> deviceEntries = await context.DeviceBlackAndWhiteEntries.Where(d => d.MessageUniqueId == valueParam.UniqueId && d.WhenWasLeave == null).ToListAsync();
                    foreach (DeviceBlackAndWhiteEntry deviceEntry in deviceEntries)
                    {
                        await DeviceBlackAndWhiteEntryPublicRepository.CreateInstance(context.Database, deviceEntry.DeviceUniqueId, Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST).AddForListAsync(new DeviceBlackAndWhiteEntry[]{
                            new DeviceBlackAndWhiteEntry()
                            {
                                Accepted = false,
                                DeviceUniqueId = deviceEntry.DeviceUniqueId,
                                List = Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST,
                                MessageName = modifiedEntry.Description,
                                MessageUniqueId = deviceEntry.MessageUniqueId,
                                SinceWhen = deviceEntry.SinceWhen,
                                UntilWhen = now
                            }});
                    }
                    // Only group records active at this moment are selected: SinceWhen in the past
                    // and UntilWhen either null or in the future. Example: a record starting
                    // yesterday with no end is included, while one that ended an hour ago is
                    // skipped.
                    List<GroupBlackAndWhiteEntry> groupEntries = await context.GroupBlackAndWhiteEntries.Where(g => g.MessageUniqueId == valueParam.UniqueId && g.SinceWhen < DateTime.Now && (g.UntilWhen == null || g.UntilWhen > DateTime.Now)).ToListAsync();
                    foreach (GroupBlackAndWhiteEntry groupEntry in groupEntries)
                    {
                        // As with devices, each active group record produces a new non-accepted
                        // record for the same group and message, ending at now.
                        await GroupBlackAndWhiteEntryPublicRepository.CreateInstance(context.Database, groupEntry.GroupUniqueId, Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST).AddForListAsync(new GroupBlackAndWhiteEntry[]
                        {
                            new GroupBlackAndWhiteEntry()
                            {
                                Accepted = false,
                                GroupUniqueId = groupEntry.GroupUniqueId,
                                List = Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST,
                                MessageName = modifiedEntry.Description,
                                MessageUniqueId = groupEntry.MessageUniqueId,
                                SinceWhen = groupEntry.SinceWhen,
                                UntilWhen = now
                            }});
                    }
                }
                // The reply carries the submitted DTO, not the re-read modifiedEntry.
                return HttpResponseMethodsFor.GetOkResponse(auditLog, validResponseData: valueParam, message: Resources.FILE_DESCRIPTOR_UPDATED);
            });
        }

        #endregion PUT

        #region POST
        /// <summary>
        /// Creates file descriptor
        /// </summary>
        /// <param name="value">File descriptor</param>
        /// <returns>Action result with the created file descriptor</returns>
        [HttpPost]
        [Authorize(Roles = Models.Role.USER_ADMINISTRATORS)]
        public async Task<IActionResult> AddAsync([FromBody]FilelistEntryDto value)
        {
            // As in the update action, a null body is only logged and processing continues.
            if (value == null)
            {
                FileLogger.GetLogger().Log(Common.LogContext.FileLogEntryType.Error, new ArgumentNullException(nameof(value)));
            }
            return await HttpResponseMethodsFor.DataAccessMethod(HttpContext, HttpMethod.POST, value, async (context, auditLog, paramArray, logger) =>
            {
                // The payload handed to DataAccessMethod comes back as paramArray[0].
                FilelistEntryDto valueParam = (FilelistEntryDto)paramArray[0];
                User administrator = await UserExtension.GetUserAsync(context, HttpContext.GetAuthorizationToken());
                if (administrator == null)
                {
                    // The administrator lookup and the 403 reply work as in the update action,
                    // before any validation or write.
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.Forbidden);
                }

                UserHelperResponse admin = administrator.ToHelperResponse();
                Guid deviceUniqueId = await context.Devices.Where(d => d.FilelistEntries.Any(f => f.UniqueId.Equals(valueParam.UniqueId))).Select(d => d.UniqueId).FirstOrDefaultAsync();
                // Runs before the entry is created, so the device lookup can only match if an
                // entry with this id is already attached to a device; otherwise it yields an empty
                // Guid and no device is bound unless the administrator has a device with that id.
                auditLog.SetValues(administrator.Devices.FirstOrDefault(d => d.UniqueId.Equals(deviceUniqueId)), $"created file descriptor {valueParam.UniqueId}", false);
                //Validation
                if (valueParam.RuleType == RuleType.FilenameAndSignature && string.IsNullOrEmpty(valueParam.FileHash))
                {
                    // Creation uses the same hash rule as the update action, checked before the
                    // entry is created.
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.BadRequest, message: Resources.A_FILE_ENTRY_MUST_CONTAIN_A_FILE_SIGNATURE);
                }
                else if (valueParam.RuleType != RuleType.FilenameAndSignature && !string.IsNullOrEmpty(valueParam.FileHash))
                {
                    // A non-signature rule type that carries a hash is rejected here, so nothing
                    // is written.
                    return HttpResponseMethodsFor.GetErrorResponse(auditLog, context, HttpStatusCode.BadRequest, message: Resources.A_FILE_ENTRY_MUST_NOT_CONTAIN_A_FILE_SIGNATURE);
                }
                var filelistEntryPublicRepository = FilelistEntryPublicRepository.CreateInstance(context.Database);
                // Unlike the update action, the entry is not read back after creation, and no
                // closing records are added when it is not accepted.
                await filelistEntryPublicRepository.CreateAsync(valueParam, HttpContext, Request);
                // Creating an accepted entry clears device and group list records that already
                // reference its id, using the same filters as the update action.
                if (valueParam.Accepted)
                {
                    List<DeviceBlackAndWhiteEntry> deviceItems = await context.DeviceBlackAndWhiteEntries.Where(d => d.MessageUniqueId == valueParam.UniqueId && d.WhenWasLeave == null).ToListAsync();
                    foreach (DeviceBlackAndWhiteEntry deviceItem in deviceItems)
                    {
                        await DeviceBlackAndWhiteEntryPublicRepository.CreateInstance(context.Database, deviceItem.DeviceUniqueId, Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST).RemoveForListAsync(new Guid[] { deviceItem.MessageUniqueId });
                    }
                    List<GroupBlackAndWhiteEntry> groupItems = await context.GroupBlackAndWhiteEntries.Where(g => g.MessageUniqueId == valueParam.UniqueId).ToListAsync();
                    foreach (GroupBlackAndWhiteEntry groupItem in groupItems)
                    {
                        await GroupBlackAndWhiteEntryPublicRepository.CreateInstance(context.Database, groupItem.GroupUniqueId, Models.ExeWhitelistLocal.DEVICE_FILE_WHITELIST).RemoveForListAsync(new Guid[] { groupItem.MessageUniqueId });
                    }
                }
                // When a hash is supplied, the FileWhitelistEntries table is kept in step with it,
                // keyed by hash.
                if (!string.IsNullOrEmpty(value.FileHash))
                {
                    // AnyAsync decides between updating an existing row and adding a new one.
                    if (await context.FileWhitelistEntries.AnyAsync(f => f.FileHash.Equals(value.FileHash)))
                    {
                        // SingleAsync throws if more than one row has this hash, so this path
                        // relies on at most one row per hash.
                        FileWhitelistEntry changedEntry = await context.FileWhitelistEntries.SingleAsync(f => f.FileHash.Equals(value.FileHash));
                        // Only the Accepted flag is copied onto the existing row; its other fields
                        // keep their stored values.
                        changedEntry.Accepted = value.Accepted;
                        context.FileWhitelistEntries.Update(changedEntry);
                    }
                    else
                    {
                        // With no row for this hash yet, a new one is built from the DTO through
                        // ToFileWhitelistEntry.
                        await context.FileWhitelistEntries.AddAsync(value.ToFileWhitelistEntry());
                    }
                }
                // As with update, the reply echoes the submitted DTO together with the created
                // message.
                return HttpResponseMethodsFor.GetOkResponse(auditLog, validResponseData: valueParam, message: Resources.FILE_DESCRIPTOR_CREATED);
            });
        }
        #endregion POST

        #region DELETE
        /// <summary>
        /// Deletes file descriptor
        /// </summary>
        /// <param name="uniqueId">File descriptor identifier</param>
        /// <returns>Action result with file descriptor deletion result</returns>
        [HttpDelete]
        [Route("{uniqueId}")]
        [Authorize(Roles = Models.Role.USER_ADMINISTRATORS)]
        public async Task<IActionResult> RemoveAsync(Guid uniqueId)
        {
            // Deletion passes no payload, does no administrator lookup and sets no audit values
            // before deleting.
            return await HttpResponseMethodsFor.DataAccessMethod(HttpContext, HttpMethod.DELETE, null, async (context, auditLog, paramArray, logger) =>
            {
                // No existence check is made here, so what happens for an unknown id depends on
                // the repository's DeleteAsync.
                await FilelistEntryPublicRepository.CreateInstance(context.Database).DeleteAsync(uniqueId, HttpContext);
                return HttpResponseMethodsFor.GetOkResponse(auditLog, message: Resources.FILE_DESCRIPTOR_DELETED);
            });
        }
        #endregion DELETE
    }
}
