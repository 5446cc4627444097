/*
 * Imports URL whitelist entries from pasted text and pushes the merged whitelist to connected
 * clients. ImportUrlWhitelistConfirmation splits the text into lines and keeps the valid URLs. It
 * rejects empty input or more than MaxImportLimit URLs, then drops URLs already stored and saves
 * the new entries with an audit log. ImportUrlWhitelist gets the next override value and updates
 * the user config. It then merges whitelist, IOC and custom-group device lists, broadcasts them
 * over SignalR with a hash, and records an audit log.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using System.Security.Claims;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Provides endpoints for managing URL whitelist entries
/// </summary>
[Authorize]
[Route("api/urls/whitelist")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public partial class UrlWhitelistController : Controller
{
    private async Task<IActionResult> ImportUrlWhitelistConfirmation(ImportTextDto importValue)
    {
        var currentUser = await GetCurrentUser();
        var urlList = importValue.TextValue;

        // Whitespace-only text fails here, before any parsing or database access.
        if (string.IsNullOrWhiteSpace(urlList))
            return BadRequest(new ImportResultDto()
            {
                ResultMessage = "Import failed, empty URL list provided",
                ResultStatus = ImportResult.Failed,
            });

        // ReplaceLineEndings turns \r\n, \r and \n into Environment.NewLine, so a single split
        // works for text from any platform; blank lines are dropped.
        var urlSplit = urlList.ReplaceLineEndings()
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        var urlItems = new List<UrlItemDto>();

        // Lines that fail IsValidUrl are skipped silently rather than failing the import.
        foreach (var urlLine in urlSplit)
            if (UrlWhitelist.IsValidUrl(urlLine, out var uri))
                urlItems.Add(new UrlItemDto(uri!));

        // The limit counts only valid URLs, so invalid lines never push an import over
        // MaxImportLimit.
        if (urlItems.Count() > MaxImportLimit)
            return BadRequest(new ImportResultDto()
            {
                ResultMessage = $"Import failed, too many URLs provided, max limit is {MaxImportLimit}",
                ResultStatus = ImportResult.Failed,
            });

        // check if URLs already exists (update case)
        var whitelists = await DataStore.UrlWhitelistEntries.ToListAsync();

        // remove duplicate entries before adding items
        var urlWhitelistItems = whitelists.ToList();

        var urlEntries = urlWhitelistItems.Where(data =>
            {
                const StringComparison comparison = StringComparison.OrdinalIgnoreCase;

                return urlSplit.Any(line =>
                    string.Equals(RemoveTrailingSlash(data.Uri), RemoveTrailingSlash(line), comparison));
            })
            .Select(data => new UrlItemDto(data.Uri));

        // Except removes the already-stored items using UrlItemDto equality and, as a set
        // operation, also collapses repeated lines into one item.
        urlItems = urlItems.Except(urlEntries).ToList();
        var urlWhitelists = CreateUrlWhitelists(urlItems);

        // When every URL already exists, the method returns Ok without writing an audit log.
        if (urlWhitelists is null || !urlWhitelists.Any()) return Ok();

        // Without a current user, the log records an empty UserId, "Admin" as the user name and
        // version 0.
        var auditLog = new AuditLog()
        {
            Id = Guid.NewGuid().ToString(),
            UserId = currentUser?.Id ?? string.Empty,
            EventName = "URL Whitelist",
            EventType = EventType.Informational,
            UserChange = $"{currentUser?.Username ?? "Admin"} Imported {urlWhitelists.Length} into URL Whitelist",
            AdminUserChanged = currentUser?.Username ?? "Admin",
            FilterType = FilterType.UrlWhitelist,
            Version = currentUser?.Version ?? 0,
            GroupId = "Config",
            DateCreated = DateTime.UtcNow,
            RateLimitTimespan = DateTime.Now.TimeOfDay
        };

        // The new entries and the audit log are persisted by the same SaveChangesAsync call.
        DataStore.UrlWhitelistEntries.AddRange(urlWhitelists);
        DataStore.Add(auditLog);
        await DataStore.SaveChangesAsync();

        return Ok();
    }

    private async Task ImportUrlWhitelist(ItemsToSendDto data)
    {
        var currentUser = await GetCurrentUser();
        var overrideValue = await overrideService.GetNextOverride();
        var userId = currentUser?.Id ?? string.Empty;
        // The user config is updated before the null check below, so the lists are still loaded
        // and merged when the response is null; nothing is then broadcast or logged.
        var response = await UpdateUserConfig(userId, overrideValue);
        var urlWhitelist = await DataStore.UrlWhitelistEntries.AsQueryable().ToListAsync();
        var iocList = await DataStore.IocItems.AsQueryable().ToListAsync();
        // Device and group lists are loaded only for CustomGroup imports and only for the matching
        // ListId; for other list types the predicate is false and the lists are empty.
        var deviceBlackAndWhiteList = await DataStore.DeviceBlackAndWhitelist.AsQueryable()
            .Where(x => data.ImportedListType == ImportListType.CustomGroup ? x.DeviceListId == data.ListId : false)
            .ToListAsync();

        var deviceGroupBlackAndWhiteList = await DataStore.GroupBlackAndWhitelist.AsQueryable()
            .Where(x => data.ImportedListType == ImportListType.CustomGroup ? x.DeviceListId == data.ListId : false)
            .ToListAsync();

        var listToImport = ItemListMerger.Instance.MergeUrlWhitelist(urlWhitelist, iocList, deviceBlackAndWhiteList,
            deviceGroupBlackAndWhiteList);

        if (response is null) return;
        // The ImportAllLists template is filled with the list type's friendly name and the user
        // name.
        var eventDetails = string.Format(EventDetails["ImportAllLists"], data.ImportedListType.ToFriendlyString(),
            currentUser?.Username ?? "Admin");


        // Every connected client gets the merged list together with a hex hash of it and the
        // version and group from the config update.
        await HubContext.Clients.All.SendAsync("ForceConfigUpdate", new DataContractHeaderDto
        {
            Header = new DataContractHeader
            {
                Version = response.Version,
                AdminUserChanged = currentUser?.Username ?? "Admin",
                FilterType = FilterType.UrlWhitelist,
                HashCode = listToImport.GetHashAsHex(),
                GroupId = response.GroupId,
                AppName = string.Empty,
                EventDetails = eventDetails,
                IsMultiGroupsRequest = false,
                timestamp = string.Empty
            },
            Data = listToImport
        });
        // This log takes its version and group from the config update rather than from the current
        // user.
        var auditLog = new AuditLog()
        {
            Id = Guid.NewGuid().ToString(),
            UserId = currentUser?.Id ?? string.Empty,
            EventName = "URL Whitelist",
            EventType = EventType.Informational,
            UserChange =
                $"{currentUser?.Username ?? "Admin"} forced import of {listToImport?.Count ?? 0} URL Whitelist items to {data.ImportedListType.ToFriendlyString()}",
            AdminUserChanged = currentUser?.Username ?? "Admin",
            FilterType = FilterType.UrlWhitelist,
            Version = response.Version,
            GroupId = response.GroupId,
            DateCreated = DateTime.UtcNow,
            RateLimitTimespan = DateTime.Now.TimeOfDay
        };
        // The audit log is written only after the broadcast has been sent.
        DataStore.Add(auditLog);
        await DataStore.SaveChangesAsync();
    }
}
