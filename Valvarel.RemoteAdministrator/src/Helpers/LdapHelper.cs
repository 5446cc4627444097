using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Novell.Directory.Ldap;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Extensions;
using weltaRel.ExceptionHandler;
using Valvarel.RemoteAdministrator.Common.Security;

namespace Valvarel.RemoteAdministrator.Helpers;

/// <summary>
/// The console's directory work on a registered LDAP server: checking a connection, importing the
/// users under a distinguished name as console users, listing them and removing imported users.
/// Servers are reached as GroupsController reaches them: port 636 with SSL, else 389, unless the
/// server names a port; bound with the stored account, whose password is kept encrypted.
/// </summary>
public static class LdapHelper
{
    private const string PasswordKey = "ENCRYPTION_KEY_PLACEHOLDER";
    private const string DefaultUserFilter = "(|(objectClass=person)(objectClass=user))";

    public static Task<HelperResponse> CheckLdapConnection(ValvarelServerDto server, string culture)
    {
        try
        {
            using var connection = new LdapConnection { SecureSocketLayer = server.UseSsl };
            connection.Connect(server.Host, server.Port ?? (server.UseSsl ? 636 : 389));
            connection.Bind(LdapConnection.LdapV3, server.UserName, server.Password);
            return Task.FromResult(new HelperResponse(true, string.Empty));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HelperResponse(false, ExceptionHandler.GetExceptionMessage(ex, culture.GetLanguageEnum())));
        }
    }

    /// <summary>
    /// Adds each directory user under the DTO's distinguished name (and filter) that no console
    /// user has yet, named by the mail attribute; existing names are left as they are.
    /// </summary>
    public static async Task<LdapHelperActionResult> Load(ValvarelDbContext context, User currentUser, LdapUserDto ldapUser)
    {
        if (ldapUser == null || string.IsNullOrWhiteSpace(ldapUser.DistinguishedName))
            return LdapHelperActionResult.NoContent;

        var server = await context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == ldapUser.ValvarelServerId && x.Type == ValvarelServerType.LDAPServer);
        if (server == null)
            return LdapHelperActionResult.NotFound;

        var mailAttribute = string.IsNullOrWhiteSpace(ldapUser.MailAttribute) ? "mail" : ldapUser.MailAttribute;
        List<LdapEntry> entries;
        try
        {
            entries = Search(server, ldapUser.DistinguishedName, ldapUser.Filter);
        }
        catch (LdapException)
        {
            return LdapHelperActionResult.BadRequest;
        }

        var added = 0;
        foreach (var entry in entries)
        {
            var name = entry.GetAttributeSet().GetAttribute(mailAttribute)?.StringValue?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(name) || await context.Users.AnyAsync(x => x.Name == name && !x.IsDeleted))
                continue;

            context.Users.Add(new User
            {
                Id = Guid.NewGuid(),
                Name = name,
                FullName = entry.GetAttributeSet().GetAttribute("cn")?.StringValue,
                Email = name,
                DistinguishedName = entry.Dn,
                LdapServerId = server.Id,
                IsLoginEnable = ldapUser.IsLoginEnable,
                IsRegisterDeviceEnable = ldapUser.IsRegisterDeviceEnable,
                SumOfPageId = ldapUser.SumOfPageId,
                WritePermissionId = ldapUser.WritePermissionId,
                Role = UserRole.User,
                WidgetType = GeneralVariables.DefaultWidget,
                IsVisible = true,
                Culture = currentUser?.Culture,
                CreatedByUserId = currentUser?.Id,
                LastPasswordChange = DateTime.UtcNow
            });
            added++;
        }

        await context.SaveChangesAsync();
        return added > 0 ? LdapHelperActionResult.FoundUsers : LdapHelperActionResult.NoNewUsers;
    }

    /// <summary>
    /// The directory users under dn that match the filter, as the user list shows them; null when
    /// the server is unknown or cannot be read.
    /// </summary>
    public static async Task<List<UserListDto>> FindUserWithFilter(string filter, string dn, string serverId)
    {
        if (!Guid.TryParse(serverId, out var id))
            return null;

        var options = new DbContextOptionsBuilder<ValvarelDbContext>().UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString()).Options;
        using var context = new ValvarelDbContext(options, null);
        var server = await context.ValvarelServers.FirstOrDefaultAsync(x => x.Id == id && x.Type == ValvarelServerType.LDAPServer);
        if (server == null)
            return null;

        try
        {
            return Search(server, dn, filter).Select(entry => new UserListDto
            {
                Name = entry.GetAttributeSet().GetAttribute("mail")?.StringValue ?? entry.GetAttributeSet().GetAttribute("uid")?.StringValue,
                FullName = entry.GetAttributeSet().GetAttribute("cn")?.StringValue,
                DistinguishedName = entry.Dn,
                PhoneNumber = entry.GetAttributeSet().GetAttribute("telephoneNumber")?.StringValue
            }).ToList();
        }
        catch (LdapException)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks deleted the imported users whose distinguished name ends with dn; false for an empty dn.
    /// </summary>
    public static async Task<bool> DeleteUsersEndsWithDistinguishedName(ValvarelDbContext context, string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
            return false;

        var users = await context.Users.Where(x => x.DistinguishedName != null && !x.IsDeleted && x.DistinguishedName.EndsWith(distinguishedName)).ToListAsync();
        return await MarkDeleted(context, users);
    }

    /// <summary>
    /// Marks deleted the users imported from the server, as the server itself is removed.
    /// </summary>
    public static async Task<bool> DeleteUsersWithLdapServerId(ValvarelDbContext context, Guid serverId, User currentUser)
    {
        var users = await context.Users.Where(x => x.LdapServerId == serverId && !x.IsDeleted).ToListAsync();
        return await MarkDeleted(context, users);
    }

    /// <summary>
    /// The context's save stamps the modification time and the modifying user.
    /// </summary>
    private static async Task<bool> MarkDeleted(ValvarelDbContext context, List<User> users)
    {
        foreach (var user in users)
            user.IsDeleted = true;
        await context.SaveChangesAsync();
        return true;
    }

    private static List<LdapEntry> Search(ValvarelServer server, string dn, string filter)
    {
        using var connection = new LdapConnection { SecureSocketLayer = server.UseSsl };
        connection.Connect(server.Host, server.Port ?? (server.UseSsl ? 636 : 389));
        connection.Bind(LdapConnection.LdapV3, server.UserName, string.IsNullOrEmpty(server.Password) ? null : StringEncryptor.Decrypt(server.Password, PasswordKey));

        var results = connection.Search(dn, LdapConnection.ScopeSub, string.IsNullOrWhiteSpace(filter) ? DefaultUserFilter : filter, null, false);
        var entries = new List<LdapEntry>();
        while (results.HasMore())
            entries.Add(results.Next());
        return entries;
    }
}
