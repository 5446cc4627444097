/*
 * Strips administrative bits from a user's page and write permission masks, and serves a GET
 * endpoint that searches LDAP users and returns them as a table query result.
 * RemoveAdminPermissionsFromUser clears bits with AND-NOT, adds bits with OR, and returns the
 * adjusted user. LdapUsers reads three query-string values, passes them to LdapHelper, and hands
 * the resulting list and its count to DataTableQuery. The two methods share no state.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class UsersController : Controller
    {
        /// <summary>
        /// Clears the invite-code settings bits from both masks. In the page mask it also drops the
        /// two select bits when Users is absent and adds companion bits, while the write mask only
        /// has bits removed. Example: a page mask holding SettingsEditInviteCodeUserId and Users
        /// loses the first and gains PermittedGroupsPageId.
        /// </summary>
        private User RemoveAdminPermissionsFromUser(User user)
        {
            if (user.SumOfPageId.HasAny(PageId.SettingsEditInviteCodeGroupId))
                user.SumOfPageId &= ~PageId.SettingsEditInviteCodeGroupId;

            if (user.SumOfPageId.HasAny(PageId.SettingsEditInviteCodeUserId))
                user.SumOfPageId &= ~PageId.SettingsEditInviteCodeUserId;

            if (!user.SumOfPageId.HasAny(PageId.Users))
            {
                if (user.SumOfPageId.HasAny(PageId.Users))
                    user.SumOfPageId &= ~PageId.Users;

                if (user.SumOfPageId.HasAny(PageId.Users))
                    user.SumOfPageId &= ~PageId.Users;

                if (user.SumOfPageId.HasAny(PageId.Users))
                    user.SumOfPageId &= ~PageId.Users;
                
                // Reached only when Users is not held, so a user who cannot see Users also loses
                // these select bits.
                if (user.SumOfPageId.HasAny(PageId.PermittedGroupsSelectToUserParentId))
                    user.SumOfPageId &= ~PageId.PermittedGroupsSelectToUserParentId;
                
                if (user.SumOfPageId.HasAny(PageId.DepartmentsSelectToUserGroupId))
                    user.SumOfPageId &= ~PageId.DepartmentsSelectToUserGroupId;
            }

            if (user.SumOfPageId.HasAny(PageId.Users) || user.SumOfPageId.HasAny(PageId.Users))
            {
                if (!user.SumOfPageId.HasAny(PageId.PermittedGroupsPageId))
                    user.SumOfPageId |= PageId.PermittedGroupsPageId;
            }

            // Runs after the blocks above, so a user with MeasurementPageId but no Users first
            // loses the select bits and then gains Users here, without also gaining
            // PermittedGroupsPageId.
            if (user.SumOfPageId.HasAny(PageId.MeasurementPageId) && !user.SumOfPageId.HasAny(PageId.Users))
                user.SumOfPageId |= PageId.Users;



            // The write mask goes through the same removals as the page mask but is never given
            // added bits.
            if (user.WritePermissionId.HasAny(PageId.SettingsEditInviteCodeGroupId))
                user.WritePermissionId &= ~PageId.SettingsEditInviteCodeGroupId;

            if (user.WritePermissionId.HasAny(PageId.SettingsEditInviteCodeUserId))
                user.WritePermissionId &= ~PageId.SettingsEditInviteCodeUserId;

            if (!user.WritePermissionId.HasAny(PageId.Users))
            {
                if (user.WritePermissionId.HasAny(PageId.Users))
                    user.WritePermissionId &= ~PageId.Users;

                if (user.WritePermissionId.HasAny(PageId.Users))
                    user.WritePermissionId &= ~PageId.Users;

                if (user.WritePermissionId.HasAny(PageId.Users))
                    user.WritePermissionId &= ~PageId.Users;

                if (user.WritePermissionId.HasAny(PageId.PermittedGroupsSelectToUserParentId))
                    user.WritePermissionId &= ~PageId.PermittedGroupsSelectToUserParentId;
                
                if (user.WritePermissionId.HasAny(PageId.DepartmentsSelectToUserGroupId))
                    user.WritePermissionId &= ~PageId.DepartmentsSelectToUserGroupId;
            }

            return user;
        }

        [HttpGet("ldapUsers")]
        public async Task<IActionResult> LdapUsers()
        {
            // A missing key yields an empty string, so the check below rejects absent and blank
            // values alike with 400.
            var filter = Request.Query["filter"].ToString();
            var dn = Request.Query["dn"].ToString();
            var serverId = Request.Query["serverId"].ToString();
            if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(dn) || string.IsNullOrEmpty(serverId)) return BadRequest();
            var users = await LdapHelper.FindUserWithFilter(filter, dn, serverId);
            // A null search result becomes an empty list, so the table query runs on zero rows.
            users ??= new List<UserListDto>();
            var usersCount = users.Count();
            // Rows are passed through unchanged by the identity projection, with the precomputed
            // count as the total.
            var data = await DataTableQuery.ExecuteAsync<UserListDto, UserListDto>(this, users, x => x, usersCount, false);
            return Ok(data);
        }
    }
}
