/*
 * Returns the URL whitelist entries that the signed-in user may see, as a JSON table, after
 * checking that the user has the Settings and URL whitelist pages. An entity query that loads each
 * entry's creator, devices and groups is narrowed step by step by the caller's role, permitted
 * groups and devices, and partner permissions, then projected into flat rows. The isDialog query
 * flag decides whether entries are first reduced to one per URL and which of the two
 * DataTableQuery executors builds the response.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers;

public partial class UrlWhitelistController : Controller
{
    /// <summary>
    ///     Asynchronously retrieves a paginated list of URL whitelist entries based on the received query string.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List()
    {
        // Both helper calls take the same database context, so the user loaded here is the one
        // whose permissions and admin status are checked.
        var user = await this.FindAuthenticatedUserAsync(this._context);
        UserHelper.CheckUserPermission(this._context, user, PageId.Settings, PageId.UrlWhitelist);
        var result = await UserHelper.CheckUserAdmin(this._context, user.Id);
        // A non-empty message from the admin check ends the request with a 400 carrying that
        // message.
        if (!string.IsNullOrEmpty(result.Message)) return this.BadRequest(result.Message);
        // Admin handling later on needs both flags: an admin without permission is treated like
        // any other user.
        var isAdmin = result.IsAdmin && result.IsPermitted;
        // This is loaded into memory once, then used by the group filters below, so an entry
        // listed in any group whose Type is not Normal passes them whatever groups the caller has.
        List<Guid>? dynamicGroupIds = this._context.Groups.Where(x => x.Type != GroupType.Normal).Select(x => x.Id).ToList();
        var included = this._context.UrlWhitelist
                                    .Include(x => x.User)
                                    .Include(x => x.ListedDevices);
        // No tracking is needed because the rows are only read and projected.
        IQueryable<UrlWhitelistEntry> q = included.Include(x => x.ListedGroups)
                                                  .AsNoTracking();

        // Both query flags are parsed with bool.Parse, so the request must send them as text that
        // parses to true or false.
        bool isDialog = bool.Parse(this.Request.Query["isDialog"].ToString());
        if (isDialog)
        {
            // Entries whose creator is the default remote admin are removed unless the caller is
            // that admin. Entries with no creator stay.
            if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin)) q = q.Where(x => !(x.User != null && x.User.Name.Equals(GeneralVariables.DefaultRemoteAdmin)) || x.User == null);

            var items = new List<UrlWhitelistEntry>();
            // Enumerating q runs the query. Only the first entry for each Url is kept, in query
            // order, so rows with Urls a, b, a become a, b.
            foreach (UrlWhitelistEntry item in q)
                if (!items.Select(x => x.Url)
                          .Contains(item.Url))
                    items.Add(item);
            // From here on q is an in-memory sequence, so the later filters and projections run as
            // LINQ to Objects. When nothing was found, q is left as it was.
            if (items.Count != 0) q = items.AsQueryable();
        }

        // This is the default row shape. VisibilityOfCreatedByUser is false when an entry has no
        // creator, or when an Administrator created it and the caller is a Partner. Every row is
        // marked editable.
        var list = q.Select(x => new
                                 {
                                     x.Id,
                                     x.UserId,
                                     UserName = x.User != null ? x.User.Name : string.Empty,
                                     x.Description,
                                     x.Url,
                                     AssignedGroups = x.ListedGroups!.Count,
                                     AssignedDevices = x.ListedDevices!.Count,
                                     IsEditable = true,
                                     x.IsDisabled,
                                     VisibilityOfCreatedByUser = x.User != null && !(x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner)
                                 });

        var partnerPermittedUserIds = new List<Guid?>();
        var partnerPermittedGroupIds = new List<Guid>();
        try
        {
            // Any exception from either partner lookup, including a failed cast of its result,
            // becomes a 400 with the exception message.
            partnerPermittedUserIds = (List<Guid?>) await UserHelper.GetPartnerPermittedUserIds(this._context, this.Request);
            partnerPermittedGroupIds = (List<Guid>) await UserHelper.GetPartnerPermittedGroupsIds(this._context, this.Request);
        }
        catch (Exception e)
        {
            return this.BadRequest(e.Message);
        }

        // An empty or null list of partner user ids selects the group and device based path.
        // Otherwise one of the partner branches below replaces the list.
        if (partnerPermittedUserIds == null || !partnerPermittedUserIds.Any())
        {
            // Admins, and users with no permitted groups, keep the default projection and skip
            // this narrowing.
            if (!isAdmin && user.PermittedGroups.Count() != 0)
            {
                // These are the device ids that the helper's expression matches for the caller's
                // permitted groups, evaluated with the caller's culture.
                IQueryable<Guid> devices = this._context.Devices.AsNoTracking()
                                               .Where(ExpressionHelper.DevicesCreateWhereExpressionForGroupId(this._context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture))
                                               .Select(x => x.Id);

                List<Guid> groupIds = user.PermittedGroups.Select(x => x.GroupId).ToList();

                // A device counts if the caller owns it, if it sits directly in a permitted group,
                // or if the expression above matched it.
                List<Guid> deviceIds = await (from device in this._context.Devices
                                              where device.UserId == user.Id || device.GroupId != null && groupIds.Contains(device.GroupId.Value) || devices.Contains(device.Id)
                                              select device).Select(x => x.Id)
                                                            .ToListAsync();

                if (groupIds.Any() || deviceIds.Any())
                {
                    // Entries assigned to nothing, or to a smart group (any but a static one),
                    // stay visible regardless of the caller's own groups.
                    list = q.Where(x => x.ListedGroups.Any(l => groupIds.Contains(l.GroupId)) || x.ListedDevices.Any(l => deviceIds.Contains(l.DeviceId)) || (x.ListedDevices.Count == 0 && x.ListedGroups.Count == 0) || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                            .Select(x => new
                                         {
                                             x.Id,
                                             x.UserId,
                                             UserName = x.User != null ? x.User.Name : string.Empty,
                                             x.Description,
                                             x.Url,
                                             AssignedGroups = x.ListedGroups!.Count,
                                             AssignedDevices = x.ListedDevices!.Count,
                                             IsEditable = true,
                                             x.IsDisabled,
                                             VisibilityOfCreatedByUser = x.User != null && !(x.User.Role == UserRole.Administrator && user.Role == UserRole.Partner)
                                         });
                }
                else if (user.Role == UserRole.Partner)
                {
                    // Partners see entries created by users listed for them in PermittedUsers.
                    var permittedUsers = this._context.PermittedUsers.Where(x => x.UserId == user.Id)
                                                      .Select(x => x.PermittedUserId)
                                                      .ToList();
                    list = q.Where(x => permittedUsers.Contains(x.CreatedByUserId))
                            .Select(x => new
                                         {
                                             x.Id,
                                             x.UserId,
                                             UserName = x.UserId != null ? x.User!.Name : string.Empty,
                                             x.Description,
                                             x.Url,
                                             AssignedGroups = x.ListedGroups!.Count,
                                             AssignedDevices = x.ListedDevices!.Count,
                                             IsEditable = true,
                                             x.IsDisabled,
                                             VisibilityOfCreatedByUser = !(x.User!.Role == UserRole.Administrator && user.Role == UserRole.Partner)
                                         });
                }
                else
                {
                    // In this branch the caller sees only entries it created itself.
                    list = q.Where(x => x.CreatedByUserId == user.Id)
                            .Select(x => new
                                         {
                                             x.Id,
                                             x.UserId,
                                             UserName = x.UserId != null ? x.User!.Name : string.Empty,
                                             x.Description,
                                             x.Url,
                                             AssignedGroups = x.ListedGroups!.Count,
                                             AssignedDevices = x.ListedDevices!.Count,
                                             IsEditable = true,
                                             x.IsDisabled,
                                             VisibilityOfCreatedByUser = !(x.User!.Role == UserRole.Administrator && user.Role == UserRole.Partner)
                                         });
                }
            }

            // Outside the dialog, rows created by the default remote admin are hidden from
            // everyone else. Rows with no creator have an empty UserName and remain.
            if (!user.Name.Equals(GeneralVariables.DefaultRemoteAdmin) && !isDialog) list = list.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
        }
        else if (partnerPermittedGroupIds != null && partnerPermittedGroupIds.Any())
        {
            // An entry passes if it is in a partner-permitted group, is in no group at all, has a
            // creator among the partner's permitted users, or is in a group whose Type is not
            // Normal.
            list = q.Where(x => x.ListedGroups.Any(l => partnerPermittedGroupIds.Contains(l.GroupId)) || x.ListedGroups.Count == 0 || partnerPermittedUserIds.Contains(x.UserId) || x.ListedGroups.Any(l => dynamicGroupIds.Contains(l.GroupId)))
                    .Select(x => new
                                 {
                                     x.Id,
                                     x.UserId,
                                     UserName = x.UserId != null ? x.User!.Name : string.Empty,
                                     x.Description,
                                     x.Url,
                                     AssignedGroups = x.ListedGroups!.Count,
                                     AssignedDevices = x.ListedDevices!.Count,
                                     IsEditable = true,
                                     x.IsDisabled,
                                     VisibilityOfCreatedByUser = !(x.User!.Role == UserRole.Administrator && user.Role == UserRole.Partner)
                                 });
            // This runs in dialog mode too, unlike the similar filter above.
            list = list.Where(x => !x.UserName.Equals(GeneralVariables.DefaultRemoteAdmin));
        }
        else
        {
            // With permitted partner users but no permitted groups, only rows whose creator is one
            // of those users are kept.
            list = list.Where(x => partnerPermittedUserIds.Contains(x.UserId));
        }

        try
        {
            if (isDialog)
            {
                // When the dialog asks only for just-added items, the rows are limited to those
                // the caller created.
                if (bool.Parse(this.Request.Query["isJustAddedItems"].ToString())) list = list.Where(x => x.UserId == user.Id);
                // The dialog response is built by the synchronous executor, and the page response
                // below by the asynchronous one.
                return this.Ok(DataTableQuery.Execute(this, list, x => x));
            }

            return this.Ok(await DataTableQuery.ExecuteAsync(this, list, x => x, false));
        }
        catch (Exception e)
        {
            // Exceptions from building the table are rethrown instead of being turned into a 400.
            throw e;
        }
    }
}
