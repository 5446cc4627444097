/*
 * Lists file whitelist entries for a data-table view, cut down to those the current user may see.
 * The flow authenticates the user, checks page permission and admin status, and builds a read-only
 * EF query over the entries. It then filters that query either by the user's own permitted groups
 * and devices, or by the partner-permitted user and group ids returned by UserHelper. Each branch
 * that filters whitelistEntries builds a new row projection, because the projection made earlier
 * was composed over the unfiltered query. Dialog requests can be limited to the user's own entries
 * and deduplicated in memory before DataTableQuery runs. All other requests pass the EF query
 * straight to DataTableQuery.ExecuteAsync.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class FileWhitelistController : Controller
    {
        /// <summary>
        /// Verwaltet Dateien.
        /// </summary>
        [Route("")]
        [HttpGet]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> HandleFiles()
        {
            User user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.FileWhitelist);

            // Check if user is admin
            UserHelperResponse checkIfAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);
            // Any non-empty message from the admin check ends the request with 400 and that
            // message. IsAdmin and IsPermitted are only read after this check.
            if (!string.IsNullOrEmpty(checkIfAdminResponse.Message))
            {
                return BadRequest(checkIfAdminResponse.Message);
            }
            else
            {
                // Both flags must be set to count as admin. A user who is not admin and has
                // permitted groups gets the group and device filtering further down.
                bool isAdmin = checkIfAdminResponse.IsAdmin && checkIfAdminResponse.IsPermitted;

                // ToList runs this query at once. The result is a local list, so the later
                // Contains calls inside whitelist queries can be translated by EF as a parameter
                // list. It holds every group whose Type is not Normal, and entries listed in such
                // a group pass the group filters below.
                var dynamicGroupIds = _context.Groups
                    .Where(x => x.Type != GroupType.Normal)
                    .Select(x => x.Id).ToList();

                IQueryable<FileWhitelistEntry> whitelistEntries = _context.FileWhitelist
                    .Include(x => x.User)
                    .Include(x => x.ListedDevices);

                whitelistEntries = whitelistEntries
                    .Include(x => x.ListedGroups);

                whitelistEntries = whitelistEntries
                    .AsNoTracking();

                // The query parameter must parse as a bool ("true" or "false", case-insensitive).
                // Any other value makes bool.Parse throw before any filtering is done.
                bool isDialog = bool.Parse(Request.Query["isDialog"].ToString());
                if (isDialog)
                {
                    // Datei soll nicht im Dialog angezeigt werden
                    if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin))
                    {
                        // Example: an entry created by the default remote admin is dropped, while
                        // an entry with no User or by any other user stays. The default remote
                        // admin still sees every entry.
                        whitelistEntries = whitelistEntries
                            .Where(x => !(x.User != null && x.User.Name.Equals(GeneralVariables.DefaultRemoteAdmin)) || x.User == null);
                    }
                }

                // Nur Gruppen anzeigen, für die Benutzer Berechtigung hat.
                // Ein Benutzer kann alle Dateien sehen die unter seinen Gruppen liegt und
                // oder die von ihn angelegt wurden
                var queryResult = whitelistEntries
                    .Select(x => new
                    {
                        x.Id,
                        x.UserId,
                        UserName = x.User == null ? string.Empty : x.User.Name,
                        x.Description,
                        x.Fingerprint,
                        x.Size,
                        AssignedGroups = x.ListedGroups.Count,
                        AssignedDevices = x.ListedDevices.Count,
                        IsEditable = true,
                        x.IsDisabled,
                        VisibilityOfCreatedByUser = x.User == null ? false : ((x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner) ? false : true)
                    });
                // The projection above is the default row shape. IsEditable is always true, and
                // VisibilityOfCreatedByUser is false when there is no creator or when an
                // Administrator's entry is shown to a Partner.
                List<Guid?> partnerPermittedUserIds = [];
                List<Guid> partnerPermittedGroupIds = [];
                try
                {
                    // Both lookups sit in one try block. An exception from either helper, or from
                    // the cast to List, returns 400 with the exception message.
                    partnerPermittedUserIds = (List<Guid?>)await UserHelper.GetPartnerPermittedUserIds(_context, Request);
                    partnerPermittedGroupIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
                }
                catch (Exception ex)
                {
                    return BadRequest(ex.Message);
                }

                // An empty or null partner user list means visibility comes from the current
                // user's own groups and devices. Otherwise the partner user and group lists in the
                // else branch decide it.
                if (partnerPermittedUserIds == null || partnerPermittedUserIds.Count == 0)
                {
                    // Remote Admin: darf alles sehen
                    if (!isAdmin && user.PermittedGroups.Count() > 0)
                    {
                        // Gerät ist in der Gruppenliste → zeigen
                        var devices = _context.Devices.AsNoTracking()
                                      .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId).ToList(), user?.Culture))
                                      .Select(x => x.Id);

                        // Gruppen IDs
                        var groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();

                        // Geräte IDs
                        var deviceIds = await _context.Devices
                            .Where(x => x.UserId == user.Id ||
                                        (x.GroupId != null && groupIds.Contains(x.GroupId.Value)) ||
                                        devices.Contains(x.Id))
                            .Select(x => x.Id)
                            .ToListAsync();

                        // Filtere alle Einträge in der Whitelist
                        if (groupIds.Any() || deviceIds.Any())
                        {
                            // Example: with permitted group G1, an entry listed in G1 is kept. An
                            // entry listed only on a device owned by the user, or on a device in
                            // G1, is kept too. So is an entry with no groups and no devices, or
                            // one listed in a group that is not Normal. An entry listed only in an
                            // unpermitted Normal group and on no permitted device is dropped.
                            whitelistEntries = whitelistEntries.Where(x =>
                                x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) ||
                                x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)) ||
                                // oder keine Gruppen und Geräte zugewiesen → für alle sichtbar
                                (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0) ||
                                x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)));

                            // Where returns a new query and leaves the old one unchanged.
                            // queryResult must therefore be rebuilt from the filtered
                            // whitelistEntries, or the filter above would have no effect on the
                            // result.
                            queryResult = whitelistEntries
                                .Select(x => new
                                {
                                    x.Id,
                                    x.UserId,
                                    UserName = x.User == null ? string.Empty : x.User.Name,
                                    x.Description,
                                    x.Fingerprint,
                                    x.Size,
                                    AssignedGroups = x.ListedGroups.Count,
                                    AssignedDevices = x.ListedDevices.Count,
                                    IsEditable = true,
                                    x.IsDisabled,
                                    VisibilityOfCreatedByUser = x.User == null ? false : ((x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner) ? false : true)
                                });
                        }
                        else if (user.Role == UserRole.Partner)
                        {
                            var rightsUsers = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();
                            var justAdded = whitelistEntries.Where(x => rightsUsers.Contains(x.CreatedByUserId));
                            queryResult = justAdded.Select(x => new
                            {
                                x.Id,
                                x.UserId,
                                UserName = x.UserId == null ? string.Empty : x.User.Name,
                                x.Description,
                                x.Fingerprint,
                                x.Size,
                                AssignedGroups = x.ListedGroups.Count,
                                AssignedDevices = x.ListedDevices.Count,
                                IsEditable = true,
                                x.IsDisabled,
                                VisibilityOfCreatedByUser = (x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner) ? false : true
                            });
                        }
                        else
                        {
                            // Nur eigene Einträge anzeigen
                            whitelistEntries = whitelistEntries.Where(x => x.CreatedByUserId == user.Id);
                            queryResult = whitelistEntries.Select(x => new
                            {
                                x.Id,
                                x.UserId,
                                UserName = x.UserId == null ? string.Empty : x.User.Name,
                                x.Description,
                                x.Fingerprint,
                                x.Size,
                                AssignedGroups = x.ListedGroups.Count,
                                AssignedDevices = x.ListedDevices.Count,
                                IsEditable = true,
                                x.IsDisabled,
                                VisibilityOfCreatedByUser = (x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner) ? false : true
                            });
                        }
                    }

                    // Blende alle Einträge aus, dessen User der Remote Admin ist
                    if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin) && !isDialog)
                    {
                        // This filter works on the projected UserName, so entries with no creator
                        // (empty name) are kept. It also applies to admins. It is skipped for the
                        // default remote admin and in dialog mode, where the creator filter near
                        // the top was used instead.
                        queryResult = queryResult.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
                    }
                }
                else
                {
                    // The partner group list decides here. An entry is kept if it is listed in a
                    // permitted group, has no groups at all, or was created by a permitted user.
                    // It is also kept if it is listed in a group that is not Normal. Device
                    // assignments are not checked, so an entry with devices but no groups passes.
                    if (partnerPermittedGroupIds != null && partnerPermittedGroupIds.Any())
                    {
                        // Nur Gruppen anzeigen, für die Benutzer ausdrückliche Berechtigung hat.
                        whitelistEntries = whitelistEntries.Where(x => x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId)) ||
                                                                       x.ListedGroups.Count == 0 ||
                                                                       partnerPermittedUserIds.Contains(x.UserId) ||
                                                                       x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)));

                        // The projection is rebuilt for the same reason as above. The remote-admin
                        // filter that follows applies even in dialog mode and even when the
                        // current user is the default remote admin.
                        queryResult = whitelistEntries
                            .Select(x => new
                            {
                                x.Id,
                                x.UserId,
                                UserName = x.UserId == null ? string.Empty : x.User.Name,
                                x.Description,
                                x.Fingerprint,
                                x.Size,
                                AssignedGroups = x.ListedGroups.Count,
                                AssignedDevices = x.ListedDevices.Count,
                                IsEditable = true,
                                x.IsDisabled,
                                VisibilityOfCreatedByUser = (x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner) ? false : true
                            });

                        // Blende alle Einträge aus, dessen User der Remote Admin ist
                        queryResult = queryResult.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
                    }
                    else
                    {
                        // Only entries whose creator UserId is in the partner list remain. Entries
                        // with a null UserId stay only if the list itself contains null. The only
                        // filter applied before this one is the dialog creator filter near the
                        // top.
                        queryResult = queryResult
                            .Where(x => partnerPermittedUserIds.Contains(x.UserId)); // Nur Gruppen anzeigen, für die Benutzer Berechtigung hat.
                    }
                }

                try
                {
                    // isJustAddedItems is only read for dialog requests and must parse as a bool.
                    // A FormatException from it is not turned into a 400 but goes to the rethrow
                    // below.
                    if (isDialog)
                    {
                        // Liste der zuletzt hinzugefügten Items für den aktuellen Nutzer anfordern
                        bool isJustAddedItems = bool.Parse(Request.Query["isJustAddedItems"].ToString());
                        if (isJustAddedItems)
                        {
                            // This runs after all visibility filters, so it only narrows them
                            // further, down to entries the current user created.
                            queryResult = queryResult.Where(x => x.UserId == user.Id);
                        }

                        // Entferne Duplikate
                        // Enumerating here executes the query, after the visibility filters
                        // above, so a duplicate the user may not see never hides one the user may
                        // see. For each pair of Fingerprint and Size, only the first entry is kept,
                        // even if their Ids differ.
                        var filteredWhitelist = queryResult.AsEnumerable().DistinctBy(x => new { x.Fingerprint, x.Size }).ToList();

                        // Gib liste nur aus wenn Liste nicht leer ist
                        if (filteredWhitelist.Count != 0)
                        {
                            // From here on the source is an in-memory list, not an EF query. If
                            // deduplication leaves nothing, the database query is kept instead.
                            queryResult = filteredWhitelist.AsQueryable();
                        }

                        // At this point queryResult is either the in-memory deduplicated list or
                        // the EF query, and the synchronous Execute is used for both.
                        var ajaxResult = DataTableQuery.Execute(this, queryResult, x => x);
                        return Ok(ajaxResult);
                    }
                    else
                    {
                        // Non-dialog requests keep the EF query, which DataTableQuery runs
                        // asynchronously.
                        var ajaxResult = await DataTableQuery.ExecuteAsync(this, queryResult, x => x);
                        return Ok(ajaxResult);
                    }
                }
                catch (Exception)
                {
                    // Exceptions are rethrown unchanged with their original stack trace rather
                    // than turned into a BadRequest like the helper failures above.
                    throw;
                }
            }
        }
    }
}
