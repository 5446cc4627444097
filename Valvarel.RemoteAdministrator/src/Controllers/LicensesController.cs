/*
 * Manages licenses through five actions: a filtered data-table listing, a create-or-update upload,
 * a refresh of remote licenses and installers, and a removal. Every action shares one database
 * context, and changes tracked on it are written when an action calls SaveChanges or
 * SaveChangesAsync. Listing, upload and removal first resolve the signed-in user and run the
 * Licenses page permission check, and upload and removal also record audit entries. An upload
 * either validates a typed key through LicenseHelper.CheckLicenseAsync or reads an encrypted
 * offline file. Both upload paths then apply group assignment and save at the end.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Valvarel.RemoteAdministrator.Extensions.FlagExtensions;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Requires an authenticated caller for every action, and the [controller] token turns the
    /// route prefix into api/licenses.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class LicensesController : Controller
    {
        /// <summary>
        /// Request-scoped context; helpers receive it as an argument, so they work on the same
        /// change tracker as the action that calls them.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// Used for ProjectTo in the listing and for mapping a license response into a new License
        /// entity in both upload paths.
        /// </summary>
        private readonly IMapper _mapper;

        public LicensesController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        [HttpGet]
        [Route("getLicenses")]
        public async Task<IActionResult> GetLicenses()
        {
            try
            {
                User user = await this.FindAuthenticatedUserAsync(_context);
                UserHelper.CheckUserPermission(_context, user, PageId.Licenses);

                // Any other role gets a plain 400 rather than a 403.
                if (user.Role != UserRole.Administrator && user.Role != UserRole.Partner)
                {
                    return BadRequest();
                }


                // The query is untracked because it is only read, and it stays unexecuted until
                // DataTableQuery runs it after the filters below are added.
                var licenses = _context.Licenses.AsNoTracking();

                var partnerPermittedUserIds = new List<Guid?>();
                try
                {
                    // The helper call and the cast share this try, so an exception from either
                    // becomes a 400 carrying its message. That includes an InvalidCastException
                    // when the result is some other type. A null result casts to null and is
                    // handled by the test below.
                    var response = await UserHelper.GetPartnerPermittedUserIds(_context, this.Request);
                    partnerPermittedUserIds = (List<Guid?>)response;
                }
                catch (Exception ex)
                {
                    return BadRequest(ex.Message);
                }


                // Example: a partner list of {u1, u2} keeps only licenses whose CreatedByUserId is
                // u1 or u2, whatever the caller's role. An empty or null list falls through to the
                // role-based filter.
                if (partnerPermittedUserIds != null && partnerPermittedUserIds.Any())
                {
                    licenses = licenses.Where(x => partnerPermittedUserIds.Contains(x.CreatedByUserId));
                }
                else if (user.Role != UserRole.Administrator)
                {
                    // ToList runs this lookup now, so the Contains below receives a fixed
                    // in-memory list that Entity Framework turns into an IN clause.
                    var permittedUsers = _context.PermittedUsers
                        .Where(x => x.UserId == user.Id)
                        .Select(x => x.PermittedUserId)
                        .ToList();

                    licenses = licenses.Where(x => permittedUsers.Contains(x.CreatedByUserId));
                }

                // ProjectTo puts the DTO mapping into the SQL select, so only the columns
                // LicenseDto needs are read.
                IQueryable<LicenseDto> results = licenses.ProjectTo<LicenseDto>(_mapper.ConfigurationProvider);
                // The identity selector x => x hands the projected DTOs back unchanged.
                DataTableQueryResult<LicenseDto> resultList = await DataTableQuery.ExecuteAsync(this, results, x => x, withQueryStringPost: false);


                return Ok(resultList);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [HttpPost]
        [Route("uploadLicense")]
        public async Task<IActionResult> UploadLicense()
        {
            // Starts as a Create entry. Later steps set the action type, severity and Details
            // before each CreateAuditLogAsync call.
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Create,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.License
            };
            var currentUser = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, currentUser, PageId.Licenses, auditLog: auditLog);

            // Stays a placeholder until one of the lookups below assigns a stored or newly mapped
            // license.
            var currentLicense = new License();
            var groupList = new List<string>();

            Guid? licenseId = null;
            bool isOffline = false;
            bool isUpdate = false;
            // Holds the stored key of the license being edited, so it can be found again after the
            // form sets a new key.
            string currentLicenseKey = "";

            var settingsHelper = new SettingsHelper();

            // A non-empty value that is not a GUID makes the Guid constructor throw
            // FormatException, which nothing here catches.
            var idField = Request.Form.FirstOrDefault(x => x.Key == "id");
            if (!string.IsNullOrEmpty(idField.Value))
            {
                licenseId = new Guid(idField.Value);
            }

            // An id that matches no row leaves isUpdate false, so the request goes on as a new
            // upload.
            if (licenseId != null)
            {
                currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId);
                if (currentLicense != null)
                {
                    currentLicenseKey = currentLicense.LicenseKey;
                    isOffline = currentLicense.OfflineLicense;
                    isUpdate = true;
                    auditLog.Details = currentLicense.LicenseKey;
                }
            }

            // Only the first uploaded file is used, and any others are ignored.
            var licenseFileName = Request.Form.Files.Any() ? Request.Form.Files[0] : null;

            var licenseNameField = Request.Form.FirstOrDefault(x => x.Key == "licenseName");
            // A missing or empty field becomes string.Empty, and other values are trimmed.
            string licenseName = !string.IsNullOrEmpty(licenseNameField.Value) ? licenseNameField.Value.ToString().Trim() : string.Empty;

            var licenseKeyField = Request.Form.FirstOrDefault(x => x.Key == "licenseKey");
            string licenseKey = !string.IsNullOrEmpty(licenseKeyField.Value) ? licenseKeyField.Value.ToString().Trim() : string.Empty;

            var groupsField = Request.Form.FirstOrDefault(x => x.Key == "groups");
            string groups = !string.IsNullOrEmpty(groupsField.Value) ? groupsField.Value.ToString().Trim() : string.Empty;

            // Each Count or Any called on this query sends its own database query.
            var groupCheck = _context.Licenses
                .Include(x => x.Groups)
                .AsNoTracking();

            // Enabled licenses that have no groups; an empty groups field conflicts with them.
            var except = groupCheck.Where(x => x.Groups.Count == 0 && !x.IsDisabled);

            var listOfFlags = new List<AgentType>();
            // This parses as (Count != 1 && isUpdate) || !isUpdate. The group check is therefore
            // skipped only when editing while exactly one license exists. Example: editing the
            // only stored license may leave groups empty.
            if (!(groupCheck.Count() == 1) & isUpdate || !isUpdate)
            {
                if (groups == string.Empty)
                {
                    if (except.Any())
                    {
                        // When updating, only a group-less license with a different key blocks the
                        // request, so the license being edited does not block itself. On create,
                        // any group-less enabled license blocks it.
                        if ((isUpdate && except.Any(x => x.LicenseKey != currentLicenseKey) || !isUpdate))
                        {
                            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                            auditLog.AuditLogActionType = isUpdate ? AuditLogActionType.Modify : AuditLogActionType.Create;
                            auditLog.Details = licenseKey;
                            await _context.CreateAuditLogAsync(auditLog, currentUser);
                            return BadRequest("cannotBeAssignedToAll");
                        }
                    }
                }
            }

            // Offline licenses always take the file branch below, even when a key is typed.
            if (!string.IsNullOrEmpty(licenseKey) && !isOffline)
            {
                // A null response counts as a failed connection. A false LicenseResult or an
                // AppType without the RemoteAdministrator flag is rejected as an invalid license.
                var licenseResponse = await LicenseHelper.CheckLicenseAsync(licenseKey);
                if (licenseResponse == null)
                {
                    return BadRequest("connectionFailed");
                }

                if (!licenseResponse.LicenseResult)
                {
                    return BadRequest(UploadErrorType.InvalidLicense);
                }

                if (!licenseResponse.AppType.HasAny(AppTypeFlag.RemoteAdministrator))
                {
                    return BadRequest(UploadErrorType.InvalidLicense);
                }

                // Looks up the key to find duplicates, and this replaces whatever the id lookup
                // assigned.
                currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.LicenseKey == licenseKey);
                if (currentLicense == null)
                {
                    // If nothing matches while updating, no row is created here, and the license
                    // is reloaded below by its old key.
                    if (!isUpdate)
                    {
                        currentLicense = _mapper.Map<License>(licenseResponse);
                        // Example: a TotalLicenseCount of 50 with 12 used gives an
                        // AvailableLicenseCount of 38.
                        currentLicense.UserCount = licenseResponse.TotalLicenseCount;
                        currentLicense.AvailableLicenseCount = currentLicense.UserCount - currentLicense.UsedLicenseCount;
                        _context.Licenses.Add(currentLicense);

                        // Installer rows added here carry no LicenseId, and the SaveChanges below
                        // writes them together with the new license.
                        var remoteAdminInstaller = _context.Installers
                            .FirstOrDefault(x => x.AgentType == AgentType.RemoteAdministrator && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.WindowsX64);
                        if (remoteAdminInstaller == null)
                        {
                            _context.Installers.Add(new Models.Installer()
                            {
                                AgentType = AgentType.RemoteAdministrator,
                                Architecture = DeviceArchitecture.Amd64,
                                ValvarelOperatingSystem = ValvarelOperatingSystemFlag.WindowsX86,
                                Language = Language.Undefined
                            });
                        }

                        var remoteAdminInstaller32 = _context.Installers
                            .FirstOrDefault(x => x.AgentType == AgentType.RemoteAdministrator && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.WindowsX86);
                        if (remoteAdminInstaller32 == null)
                        {
                            _context.Installers.Add(new Models.Installer()
                            {
                                AgentType = AgentType.RemoteAdministrator,
                                Architecture = DeviceArchitecture.Amd64,
                                ValvarelOperatingSystem = ValvarelOperatingSystemFlag.WindowsX64,
                                Language = Language.Undefined
                            });
                        }
                    }


                }
                else
                {
                    // A stored key is accepted only when editing and the form key equals the key
                    // of the license named by id. Example: re-saving license A with A's own key
                    // passes, but typing B's key while editing A is rejected. When not updating,
                    // short-circuit evaluation skips findLicense.
                    var findLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId);
                    if ((isUpdate && licenseKey != findLicense.LicenseKey) || !isUpdate)
                    {
                        return BadRequest(UploadErrorType.PreviouslyEnteredLicense);
                    }
                }

                if (isUpdate)
                {
                    // Reloads the edited license by its old key and re-enables it. Its key is then
                    // replaced with the new one.
                    currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.LicenseKey == currentLicenseKey);
                    currentLicense.IsDisabled = false;
                }

                currentLicense.Name = licenseName;
                currentLicense.LicenseKey = licenseKey;
                licenseId = currentLicense.Id;

                // Saves before ManageRemoteLicense runs, so the helper's queries see the new or
                // changed row.
                _context.SaveChanges();
                await settingsHelper.ManageRemoteLicense(_context);
            }
            else
            {
                // With no file, only an update can proceed: it renames the stored license and
                // refreshes its state. A create without a file returns NotFound.
                if (licenseFileName == null || licenseFileName.Length <= 0)
                {
                    if (isUpdate)
                    {
                        currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId);
                        currentLicense.Name = licenseName;
                        // An expired license is marked Expired and given its groups, then saved
                        // and audited as Modify. It returns early, so it is neither re-enabled nor
                        // passed to ManageInstallers.
                        if (currentLicense.ExpireTime < DateTime.UtcNow)
                        {
                            currentLicense.Status = LicenseStatus.Expired;

                            groupList = groups.Split(",").ToList();
                            await LicenseHelper.LicenseGroupChecks(_context, groupList, licenseId);

                            await _context.SaveChangesAsync();
                            auditLog.AuditLogActionType = AuditLogActionType.Modify;
                            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                            auditLog.Details = currentLicense.LicenseKey;
                            await _context.CreateAuditLogAsync(auditLog, currentUser);

                            return Ok(true);
                        }

                        // Recomputes availability from the stored counts, then marks the license
                        // offline and enabled. Control then continues to ManageInstallers with an
                        // empty flag list.
                        currentLicense.AvailableLicenseCount = currentLicense.UserCount - currentLicense.UsedLicenseCount;

                        currentLicense.OfflineLicense = true;
                        currentLicense.IsDisabled = false;
                        licenseId = currentLicense.Id;
                    }
                    else
                    {
                        return BadRequest(UploadErrorType.NotFound);
                    }
                }
                else
                {
                    string licenseFile = string.Empty;
                    string jsonContent = string.Empty;

                    // Reads the whole file as text. An empty file is rejected as NotFound.
                    using (StreamReader reader = new StreamReader(licenseFileName.OpenReadStream()))
                    {
                        licenseFile = reader.ReadToEnd();
                    }
                    if (string.IsNullOrEmpty(licenseFile))
                    {
                        return BadRequest(UploadErrorType.NotFound);
                    }

                    try
                    {
                        // Decryption errors are swallowed. A thrown exception and an empty result
                        // both end in the NotFound below.
                        jsonContent = Common.Security.StringEncryptor.Decrypt(licenseFile, "");
                    }
                    catch (Exception)
                    { }

                    if (string.IsNullOrEmpty(jsonContent))
                    {
                        return BadRequest(UploadErrorType.NotFound);
                    }

                    // Deserialization returns null for a JSON null literal, and that case is
                    // rejected together with a false LicenseResult.
                    var licenseResponse = JsonConvert.DeserializeObject<RemoteAdminLicenseResponse>(jsonContent);

                    if (licenseResponse == null || !licenseResponse.LicenseResult)
                    {
                        return BadRequest(UploadErrorType.InvalidLicense);
                    }

                    // An expired file is rejected before anything is stored.
                    if (licenseResponse.ExpireTime < DateTime.UtcNow)
                    {
                        licenseResponse.Status = LicenseStatus.Expired;
                        return BadRequest(UploadErrorType.InvalidLicense);
                    }

                    if (!licenseResponse.AppType.HasAny(AppTypeFlag.RemoteAdministrator))
                    {
                        return BadRequest(UploadErrorType.InvalidLicense);
                    }

                    // listOfFlags is still empty at this point, so it ends up holding
                    // RemoteAdministrator when AppType has that flag, plus the agent type added on
                    // the next line.
                    if (licenseResponse.AppType.HasFlag(AppTypeFlag.RemoteAdministrator) && !listOfFlags.Contains(AgentType.RemoteAdministrator))
                    {
                        listOfFlags.Add(AgentType.RemoteAdministrator);
                    }
                    listOfFlags.Add(AgentType.ValvarelProtectIcap);

                    // Searches by the key read from the file, not by the form's licenseKey field.
                    currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.LicenseKey == licenseResponse.LicenseKey);

                    if (currentLicense == null)
                    {
                        if (!isUpdate)
                        {
                            currentLicense = _mapper.Map<License>(licenseResponse);
                            currentLicense.UserCount = licenseResponse.TotalLicenseCount;
                            currentLicense.AvailableLicenseCount = currentLicense.UserCount - currentLicense.UsedLicenseCount;
                            _context.Licenses.Add(currentLicense);
                            // Saves the new license before the installer rows that reference its
                            // Id are added.
                            _context.SaveChanges();

                            var remoteAdminInstaller = _context.Installers
                                .FirstOrDefault(x => x.AgentType == AgentType.RemoteAdministrator
                                    && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.WindowsX64);
                            if (remoteAdminInstaller == null)
                            {
                                _context.Installers.Add(new Models.Installer()
                                {
                                    AgentType = AgentType.RemoteAdministrator,
                                    Architecture = DeviceArchitecture.Amd64,
                                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.WindowsX86,
                                    Language = Language.Undefined,
                                    LicenseId = currentLicense.Id
                                });
                            }

                            var remoteAdminInstaller32 = _context.Installers
                                .FirstOrDefault(x => x.AgentType == AgentType.RemoteAdministrator
                                    && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.WindowsX86);
                            if (remoteAdminInstaller32 == null)
                            {
                                _context.Installers.Add(new Models.Installer()
                                {
                                    AgentType = AgentType.RemoteAdministrator,
                                    Architecture = DeviceArchitecture.Amd64,
                                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.WindowsX64,
                                    Language = Language.Undefined,
                                    LicenseId = currentLicense.Id
                                });
                            }
                        }
                    }
                    else
                    {
                        var findLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.Id == licenseId);
                        // Same duplicate rule as the online path, but the comparison uses the
                        // form's licenseKey field rather than the file's key.
                        if ((isUpdate && licenseKey != findLicense.LicenseKey) || !isUpdate)
                        {
                            return BadRequest(UploadErrorType.PreviouslyEnteredLicense);
                        }
                    }

                    if (isUpdate)
                    {
                        // When updating, the license found by its old key takes every licensing
                        // field from the file, and its availability is recomputed from the new
                        // counts.
                        currentLicense = await _context.Licenses.FirstOrDefaultAsync(x => x.LicenseKey == currentLicenseKey);
                        if (currentLicense != null)
                        {
                            currentLicense.LicenseKey = licenseResponse.LicenseKey;
                            currentLicense.ActivateTime = licenseResponse.ActivateTime;
                            currentLicense.ExpireTime = licenseResponse.ExpireTime;
                            currentLicense.AppType = licenseResponse.AppType;
                            currentLicense.CloudScanType = licenseResponse.CloudScanType;
                            currentLicense.CloudScanFileMB = licenseResponse.CloudScanFileMB;
                            currentLicense.CloudScanHashMB = licenseResponse.CloudScanHashMB;
                            currentLicense.UserCount = licenseResponse.TotalLicenseCount;
                            currentLicense.UsedLicenseCount = licenseResponse.UsedLicenseCount;
                            currentLicense.AvailableLicenseCount = currentLicense.UserCount - currentLicense.UsedLicenseCount;
                            currentLicense.IsDisabled = false;
                            licenseId = currentLicense.Id;
                        }
                    }

                    currentLicense.Name = licenseName;
                    currentLicense.OfflineLicense = true;
                    // Every file upload that reaches here is stored as an approved offline
                    // license.
                    currentLicense.Status = LicenseStatus.Approved;
                    licenseId = currentLicense.Id;
                }


                // Passes the collected agent types and the license id to the installer helper.
                await settingsHelper.ManageInstallers(_context, listOfFlags, licenseId);

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.AuditLogActionType = isUpdate ? AuditLogActionType.Modify : AuditLogActionType.Create;
                auditLog.Details = currentLicense.LicenseKey;
                await _context.CreateAuditLogAsync(auditLog, currentUser);
            }

            // Example: "a,b" gives ["a", "b"], while an empty field gives a one-item list holding
            // an empty string.
            groupList = groups.Split(",").ToList();
            await LicenseHelper.LicenseGroupChecks(_context, groupList, licenseId);

            // Writes the group changes, plus any edits not yet saved, for both the online and
            // offline paths.
            await _context.SaveChangesAsync();
            auditLog.AuditLogActionType = isUpdate ? AuditLogActionType.Modify : AuditLogActionType.Create;
            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = currentLicense.LicenseKey;
            await _context.CreateAuditLogAsync(auditLog, currentUser);

            return Ok(true);
        }

        [HttpGet]
        [Route("checkLicenses")]
        public async Task<IActionResult> CheckLicenses()
        {
            var settingsHelper = new SettingsHelper();

            var licenses = await settingsHelper.ManageRemoteLicense(_context);
            if (licenses == null || !licenses.Any())
            {
                return BadRequest();
            }

            // Both lookups search this in-memory snapshot, so a row added by the first check is
            // not visible to the second.
            var allInstallers = _context.Installers.ToList();

            var remoteAdminInstaller = allInstallers
                            .FirstOrDefault(x => x.AgentType == AgentType.RemoteAdministrator && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.WindowsX64);
            if (remoteAdminInstaller == null)
            {
                _context.Installers.Add(new Models.Installer()
                {
                    AgentType = AgentType.RemoteAdministrator,
                    Architecture = DeviceArchitecture.Amd64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.WindowsX86,
                    Language = Language.Undefined
                });
            }

            var remoteAdminInstaller32 = allInstallers
                            .FirstOrDefault(x => x.AgentType == AgentType.RemoteAdministrator && x.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.WindowsX86);
            if (remoteAdminInstaller32 == null)
            {
                _context.Installers.Add(new Models.Installer()
                {
                    AgentType = AgentType.RemoteAdministrator,
                    Architecture = DeviceArchitecture.Amd64,
                    ValvarelOperatingSystem = ValvarelOperatingSystemFlag.WindowsX64,
                    Language = Language.Undefined
                });
            }

            await _context.SaveChangesAsync();

            return Ok(true);
        }

        [HttpDelete("{id}/RemoveLicense")]
        public async Task<IActionResult> RemoveLicense(Guid id)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Delete,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.License
            };
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Licenses, auditLog: auditLog);

            var currentUser = await UserHelper.CheckUserAdmin(_context, user.Id);

            var settingsHelper = new SettingsHelper();
            AgentType agentType = AgentType.Undefined;

            if (!string.IsNullOrEmpty(currentUser.Message))
            {
                return BadRequest(currentUser.Message);
            }

            var license = await _context.Licenses.FirstOrDefaultAsync(x => x.Id == id);
            // A missing license is audited as a Warning before the 404 is returned.
            if (license == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var groups = await _context.Groups.Where(x => x.LicenseId == license.Id).ToListAsync();
            if (groups != null && groups.Any())
            {
                // Unlinks the license's groups before removal, so the groups themselves stay in
                // place.
                foreach (var group in groups)
                {
                    group.LicenseId = null;
                }
            }

            // agentType stays Undefined unless the license has the RemoteAdministrator flag, and
            // that value decides the app type passed to DeleteInstallers.
            if (license.AppType.HasFlag(AppTypeFlag.RemoteAdministrator))
            {
                agentType = AgentType.RemoteAdministrator;
            }

            // The removed entity remains usable afterwards, so its Id and LicenseKey can still be
            // read for the installer cleanup and the audit entry.
            _context.Licenses.Remove(license);
            await _context.SaveChangesAsync();

            await settingsHelper.ManageRemoteLicense(_context);
            var appType = agentType.GetAppTypeFlag();
            await settingsHelper.DeleteInstallers(_context, license.Id, appType);

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = license.LicenseKey;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }
    }
}
