/*
 * Builds the strings that make up an agent's policy payload, and separately marks an agent's
 * running update subtasks as failed. Most generators merge shared policy entries with per-device
 * entries, skip empty values, and drop a device entry that is already present before serializing
 * the result as JSON with camelCase property names. The exclusion-list generators return
 * pipe-delimited text instead of JSON. Every member is static and holds no state.
 * SetUpdateSubtasksOfAgent only edits entities tracked by the caller's context, so the caller must
 * save that context for the database changes to last.
 */
#region

using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Valvarel.RemoteAdministrator.Models.DataContracts;

#endregion

namespace Valvarel.RemoteAdministrator.AgentService.Helpers;

/// <summary>
/// Has only static members, so it is used without creating an instance, and calls do not depend on
/// each other's order.
/// </summary>
public class AgentHelper
{
    /// <summary>
    /// Fails the agent's update subtasks that are still Started, using Redis when the web host
    /// reports it in use and the database otherwise.
    /// </summary>
    public static async Task SetUpdateSubtasksOfAgent(Agent agent, AgentState state, ValvarelDbContext context)
    {
        // Only the Redis and PreventFromAgent states are handled. Within them, only
        // PreventFromAgent marks subtasks Failed; a Redis state only prunes the cached list and
        // changes nothing in the database.
        if (state != AgentState.Redis && state != AgentState.PreventFromAgent)
            return;

        // The cached subtasks are treated as the source of truth here, and each one is then
        // matched to its database row by Id.
        if (ValvarelWebHost.IsRedisInUse())
        {
            // A null or empty cached list means there is nothing to update, so the method returns
            // without writing back to Redis.
            var subtasks = RedisHelper.GetAgentSubTasksWithAgentId(agent.Id);
            if (subtasks == null || subtasks.Count == 0)
                return;

            // Only Update subtasks in the Started state are written back further down, so any
            // other cached subtasks are not part of the list passed to Redis.
            var updateTasks = subtasks.Where(x => x.Type == AgentTaskType.Update && x.State == AgentTaskState.Started).ToList();
            if (updateTasks == null || updateTasks.Count == 0)
                return;

            // Cached subtasks that have no database row are gathered here and removed after the
            // loop, because a list cannot be changed while a foreach walks it.
            var removedTasks = new List<AgentSubtaskDto>();

            foreach (var eachSubtask in updateTasks)
            {
                // Runs one database query per cached subtask, so the cost grows with the number of
                // running update subtasks.
                var agentSubtask = await context.AgentSubtasks.FirstOrDefaultAsync(x => x.Id == eachSubtask.Id);
                // A cached subtask whose database row is gone is left out of the list written back
                // to Redis.
                if (agentSubtask == null)
                {
                    removedTasks.Add(eachSubtask);
                    continue;
                }

                // Both the cached copy and the tracked entity get the same Failed state and finish
                // time so that Redis and the database agree. The entity change still waits for the
                // caller's save.
                if (state != AgentState.Redis)
                {
                    eachSubtask.State = AgentTaskState.Failed;
                    eachSubtask.FinishTime = DateTime.UtcNow;

                    agentSubtask.State = AgentTaskState.Failed;
                    agentSubtask.FinishTime = DateTime.UtcNow;
                }
            }

            // After this step, updateTasks holds only the subtasks that still exist in the
            // database. For example, three started subtasks of which one has no row leave two.
            updateTasks.RemoveRange(removedTasks);

            // The pruned list is written back under the agent's Id even when nothing was marked
            // Failed, for example when the state is Redis.
            RedisHelper.ChangeAgentSubTaskWithAgentId(agent.Id, updateTasks);
        }
        else
        {
            // Only this agent's subtasks are read. The state changes are made on tracked entities
            // and are persisted only when the caller saves the context.
            var updateTasks = context.AgentSubtasks.Where(x => x.AgentId == agent.Id && x.Type == AgentTaskType.Update && x.State == AgentTaskState.Started);
            // The query runs when the foreach starts, and the entities it yields are tracked, so
            // the assignments below are what the caller's save persists.
            foreach (var eachSubtask in updateTasks)
            {
                // With the Redis state this branch does nothing, so the loop only reads.
                if (state != AgentState.Redis)
                {
                    eachSubtask.State = AgentTaskState.Failed;
                    eachSubtask.FinishTime = DateTime.UtcNow;
                }
            }
        }
    }

    /// <summary>
    /// Builds the blacklist JSON that has separate MD5, SHA-256, file path, URL, Windows process
    /// and Linux process lists, drawing from shared IoC entries and device-specific ones.
    /// </summary>
    public static string GenerateSharedBlacklistString(List<IoCListItem> iocListEntries, List<DeviceBlackAndWhiteEntry> entrylistedDevices)
    {
        var sharedBlacklist = new PolicySharedIoCListDto();
        // Shared entries are added without any duplicate check. Entries whose field for their type
        // is empty are skipped, and IoC types without a case here are ignored.
        foreach (var eachBlackEntry in iocListEntries)
        {
            switch (eachBlackEntry.IoCType)
            {
                case IoCType.MD5:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Fingerprint))
                        sharedBlacklist.Md5.Add(new IoCListMd5(eachBlackEntry.Fingerprint));
                    break;
                case IoCType.Sha256:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Fingerprint))
                        sharedBlacklist.Sha256.Add(new IoCListSha256(eachBlackEntry.Fingerprint));
                    break;
                case IoCType.FilePath:
                    if (!string.IsNullOrEmpty(eachBlackEntry.FilePath))
                        sharedBlacklist.FilePaths.Add(new IoCListFilePath(eachBlackEntry.FilePath));
                    break;
                case IoCType.Url:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Url))
                        sharedBlacklist.Urls.Add(new IoCListUrl(eachBlackEntry.Url));
                    break;
                case IoCType.WindowsProcess:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Process))
                        sharedBlacklist.WindowsProcesses.Add(new IoCListWindowsProcess(eachBlackEntry.Process));
                    break;
                case IoCType.LinuxProcess:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Process))
                        sharedBlacklist.LinuxProcesses.Add(new IoCListLinuxProcess(eachBlackEntry.Process));
                    break;
            }
        }

        // Device entries are checked against everything collected so far, shared entries included.
        // For example, a shared MD5 "x" and a device MD5 "x" give one item.
        foreach (var entrylistedDevice in entrylistedDevices)
        {
            // A device entry with no IoC item is skipped, because it carries nothing for this
            // list.
            if (entrylistedDevice.IoCListItem != null)
            {
                switch (entrylistedDevice.IoCListItem.IoCType)
                {
                    case IoCType.MD5:
                        // Inside the switch, continue moves on to the next device entry; it does
                        // the same job as break here, because nothing follows the switch.
                        if (string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Fingerprint) || sharedBlacklist.Md5.Any(x => x.Fingerprint == entrylistedDevice.IoCListItem.Fingerprint))
                            continue;

                        sharedBlacklist.Md5.Add(new IoCListMd5(entrylistedDevice.IoCListItem.Fingerprint));
                        break;
                    case IoCType.Sha256:
                        if (string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Fingerprint) || sharedBlacklist.Sha256.Any(x => x.Fingerprint == entrylistedDevice.IoCListItem.Fingerprint))
                            continue;

                        sharedBlacklist.Sha256.Add(new IoCListSha256(entrylistedDevice.IoCListItem.Fingerprint));
                        break;
                    case IoCType.FilePath:
                        if (string.IsNullOrEmpty(entrylistedDevice.IoCListItem.FilePath) || sharedBlacklist.FilePaths.Any(x => x.FilePath == entrylistedDevice.IoCListItem.FilePath))
                            continue;

                        sharedBlacklist.FilePaths.Add(new IoCListFilePath(entrylistedDevice.IoCListItem.FilePath));
                        break;
                    case IoCType.Url:
                        if (string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Url) || sharedBlacklist.Urls.Any(x => x.Url == entrylistedDevice.IoCListItem.Url))
                            continue;

                        sharedBlacklist.Urls.Add(new IoCListUrl(entrylistedDevice.IoCListItem.Url));
                        break;
                    case IoCType.WindowsProcess:
                        if (string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Process) || sharedBlacklist.WindowsProcesses.Any(x => x.Proc == entrylistedDevice.IoCListItem.Process))
                            continue;

                        sharedBlacklist.WindowsProcesses.Add(new IoCListWindowsProcess(entrylistedDevice.IoCListItem.Process));
                        break;
                    case IoCType.LinuxProcess:
                        // Uses the opposite test from the other cases but gives the same result:
                        // the process is added only if it is non-empty and not already listed.
                        if (!string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Process) && !sharedBlacklist.LinuxProcesses.Any(x => x.Proc == entrylistedDevice.IoCListItem.Process))
                            sharedBlacklist.LinuxProcesses.Add(new IoCListLinuxProcess(entrylistedDevice.IoCListItem.Process));
                        break;
                }
            }
        }

        // The camelCase resolver changes property names in the output, so the agent reads names
        // like "md5" and not the C# casing.
        var result = JsonConvert.SerializeObject(sharedBlacklist, new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        return result;
    }

    /// <summary>
    /// Serializes the firewall rules as camelCase JSON. An empty list gives an empty string, not
    /// "[]".
    /// </summary>
    public static string GenerateFirewallRuleList(List<PFRuleClientDto> firewallRuleList)
    {
        string firewallRuleListString = string.Empty;
        if (firewallRuleList.Count > 0)
            firewallRuleListString = JsonConvert.SerializeObject(firewallRuleList, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });

        return firewallRuleListString;
    }

    /// <summary>
    /// Returns the excluded paths as one pipe-delimited string: all shared names first, then device
    /// entries of type "ExcludedPaths".
    /// </summary>
    public static string GenerateSharedExcludedPathList(List<ExcludePathAndExtension> excludePathAndExtensionList, List<ExcludePathAndExtension> deviceExcludeList)
    {
        string result = string.Empty;
        // The shared list is joined as given, whatever its ExcludeType. For example, "a" and "b"
        // give "a|b".
        foreach (var eachEntry in excludePathAndExtensionList.Select(x => x.ExcludeName))
        {
            // While the result is still empty, the next name replaces it, so no leading pipe
            // appears. An empty shared name at the start leaves the result empty until a non-empty
            // name arrives.
            if (string.IsNullOrEmpty(result))
                result = eachEntry;
            else
                result = result + "|" + eachEntry;
        }

        // A device entry already listed is skipped. Shared entries are never checked.
        foreach (var device in deviceExcludeList.Where(x => x.ExcludeType == "ExcludedPaths").Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = device;
            else
                result = result.Split('|').Contains(device) ? result : result + "|" + device;
        }

        return result;
    }

    /// <summary>
    /// Works the same way as the path list, but takes device entries of type
    /// "ExcludedLinuxProcesses".
    /// </summary>
    public static string GenerateSharedExcludedLinuxProcessesList(List<ExcludePathAndExtension> excludePathAndExtensionList, List<ExcludePathAndExtension> deviceExcludeList)
    {
        string result = string.Empty;
        foreach (var eachEntry in excludePathAndExtensionList.Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = eachEntry;
            else
                result = result + "|" + eachEntry;
        }

        // Each device name is compared against the split result, so with "a|b" already built,
        // device names "b" and "c" give "a|b|c".
        foreach (var device in deviceExcludeList.Where(x => x.ExcludeType == "ExcludedLinuxProcesses").Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = device;
            else
                result = result.Split('|').Contains(device) ? result : result + "|" + device;
        }

        return result;
    }

    /// <summary>
    /// Works the same way as the path list, but takes device entries of type
    /// "ExcludedWindowsProcesses".
    /// </summary>
    public static string GenerateSharedExcludedWindowsProcessesList(List<ExcludePathAndExtension> excludePathAndExtensionList, List<ExcludePathAndExtension> deviceExcludeList)
    {
        string result = string.Empty;
        foreach (var eachEntry in excludePathAndExtensionList.Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = eachEntry;
            else
                result = result + "|" + eachEntry;
        }

        // A device name already present in the string, whether it came from the shared list or
        // from an earlier device entry, is not added again.
        foreach (var device in deviceExcludeList.Where(x => x.ExcludeType == "ExcludedWindowsProcesses").Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = device;
            else
                result = result.Split('|').Contains(device) ? result : result + "|" + device;
        }

        return result;
    }

    /// <summary>
    /// Builds the whitelist JSON from shared file fingerprints, shared URLs and device-specific
    /// whitelist entries.
    /// </summary>
    public static string GenerateSharedWhitelistString(List<FileWhitelistEntry> fileWhitelistEntries, List<UrlWhitelistEntry> urlWhitelistEntries, List<DeviceBlackAndWhiteEntry> entrylistedDevices)
    {
        var sharedWhitelist = new PolicySharedBlackAndWhitelistDto();
        // Shared fingerprints are added as given, with no duplicate check. Only empty ones are
        // skipped.
        foreach (var entry in fileWhitelistEntries)
        {
            if (!string.IsNullOrEmpty(entry.Fingerprint))
            {
                sharedWhitelist.Fingerprints.Add(new ListFingerprint(entry.Fingerprint));
            }
        }

        // Shared URLs follow the same rule: empty ones are skipped and duplicates are kept.
        foreach (var entry in urlWhitelistEntries)
        {
            if (string.IsNullOrEmpty(entry.Url))
                continue;

            sharedWhitelist.Urls.Add(new ListUrlAddress(entry.Url));
        }

        // A single device entry can add both a URL and a fingerprint, because the two checks below
        // are independent.
        foreach (var entrylistedDevice in entrylistedDevices)
        {
            if (entrylistedDevice.UrlWhitelistEntry != null)
            {
                if (!string.IsNullOrEmpty(entrylistedDevice.UrlWhitelistEntry.Url) && !sharedWhitelist.Urls.Any(x => x.Url == entrylistedDevice.UrlWhitelistEntry.Url))
                    sharedWhitelist.Urls.Add(new ListUrlAddress(entrylistedDevice.UrlWhitelistEntry.Url));
            }

            // A device fingerprint is added only if the file entry exists, its fingerprint is
            // non-empty, and that fingerprint is not already in the list.
            if (entrylistedDevice.FileWhitelistEntry != null && !string.IsNullOrEmpty(entrylistedDevice.FileWhitelistEntry.Fingerprint) &&
                !sharedWhitelist.Fingerprints.Any(x => x.Fingerprint == entrylistedDevice.FileWhitelistEntry.Fingerprint))
            {
                sharedWhitelist.Fingerprints.Add(new ListFingerprint(entrylistedDevice.FileWhitelistEntry.Fingerprint));
            }
        }

        // Serialized the same camelCase way as the blacklist, so both payloads use the same naming
        // style.
        var result = JsonConvert.SerializeObject(sharedWhitelist, new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        return result;
    }

    /// <summary>
    /// Serializes the serial numbers of the whitelisted USB media. Empty serials are skipped and
    /// duplicates are kept.
    /// </summary>
    public static string GenerateSharedExternalWhiteList(List<MediaWhitelistEntry> usbEntries)
    {
        var policyShared = new PolicySharedUsblistDto();
        foreach (var eachUsbEntry in usbEntries)
        {
            // An entry without a serial number cannot be matched by serial, so it is left out.
            if (string.IsNullOrEmpty(eachUsbEntry.SerialNumber))
                continue;

            policyShared.UsbSerialNumbers.Add(new ListUsbSerialNumber(eachUsbEntry.SerialNumber));
        }

        var result = JsonConvert.SerializeObject(policyShared, new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        return result;
    }

    /// <summary>
    /// Same as the external whitelist, but reads blacklist entries. It produces the same DTO shape,
    /// so the output is told apart only by where the caller puts it.
    /// </summary>
    public static string GenerateSharedExternalBlackList(List<MediaBlacklistEntry> usbEntries)
    {
        var policyShared = new PolicySharedUsblistDto();
        foreach (var eachUsbEntry in usbEntries)
        {
            if (string.IsNullOrEmpty(eachUsbEntry.SerialNumber))
                continue;

            policyShared.UsbSerialNumbers.Add(new ListUsbSerialNumber(eachUsbEntry.SerialNumber));
        }

        var result = JsonConvert.SerializeObject(policyShared, new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        return result;
    }

    /// <summary>
    /// Works the same way as the path list, but takes device entries of type "ExcludedExtensions".
    /// </summary>
    public static string GenerateSharedExcludedExtensionList(List<ExcludePathAndExtension> excludePathAndExtensionList, List<ExcludePathAndExtension> deviceExcludeList)
    {
        string result = string.Empty;
        foreach (var eachEntry in excludePathAndExtensionList.Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = eachEntry;
            else
                result = result + "|" + eachEntry;
        }

        // Only device entries typed "ExcludedExtensions" are merged. Device entries of other types
        // are ignored here.
        foreach (var device in deviceExcludeList.Where(x => x.ExcludeType == "ExcludedExtensions").Select(x => x.ExcludeName))
        {
            if (string.IsNullOrEmpty(result))
                result = device;
            else
                result = result.Split('|').Contains(device) ? result : result + "|" + device;
        }

        return result;
    }

    /// <summary>
    /// Re-serializes the stored proxy setting with its password decrypted. An empty setting value
    /// gives an empty string.
    /// </summary>
    public static string GenerateProxyInformation(Setting proxyInformation)
    {
        var result = string.Empty;
        // The empty check on the setting value skips deserializing when no proxy is configured.
        if (proxyInformation.Value.Length > 0)
        {
            var json = JsonConvert.DeserializeObject<ProxyInformation>(proxyInformation.Value);
            // The setting stores the password encrypted. It is decrypted with the fixed key before
            // serialization, so the output holds the decrypted value.
            json.Password = StringEncryptor.Decrypt(json.Password, "ENCRYPTION_KEY_PLACEHOLDER");
            result = JsonConvert.SerializeObject(json, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        return result;
    }

    /// <summary>
    /// Re-serializes the stored log setting in camelCase. An empty setting value gives an empty
    /// string.
    /// </summary>
    public static string GenerateLogInformation(Setting logInformation)
    {
        string result = string.Empty;
        if (logInformation.Value.Length > 0)
        {
            // The round trip keeps only the members of LogInformation, because Newtonsoft ignores
            // unknown JSON properties by default, and it renames them to camelCase.
            var json = JsonConvert.DeserializeObject<LogInformation>(logInformation.Value);

            result = JsonConvert.SerializeObject(json, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }

        return result;
    }

    /// <summary>
    /// Merges several stored device-control JSON rows into one policy. Selected media are resolved
    /// against the external white and black lists, and media type names are resolved through the
    /// context's MediaTypes.
    /// </summary>
    public static string GenerateDeviceControl(ValvarelDbContext context,List<MediaWhitelistEntry> externalList, List<MediaBlacklistEntry> externalBlackList, IEnumerable<string> deviceControl)
    {
        var whitelistedMedia = new List<Valvarel.RemoteAdministrator.Models.DataContracts.MediaPermissionDto>();
        var blacklistedMedia = new List<Valvarel.RemoteAdministrator.Models.DataContracts.MediaPermissionDto>();
        var mimeTypeListData = new List<Valvarel.RemoteAdministrator.Models.DataContracts.MimeTypeDto>();
        var mediaTypeList = new List<Valvarel.RemoteAdministrator.Models.DataContracts.MediaTypeDto>();
        var samplepolicy = new DeviceControlDto();
        string policyReturn;
        try
        {
            // Each row is parsed on its own and merged into the running lists. A row that
            // deserializes to null is skipped.
            foreach (var dbVal in deviceControl)
            {
                var rowSum = JsonConvert.DeserializeObject<DeviceControlDto>(dbVal);
                if (rowSum != null)
                {
                    if (rowSum.SelectedWhitelistMedia != null)
                        whitelistedMedia = whitelistedMedia.Union(rowSum.SelectedWhitelistMedia).ToList();

                    if (rowSum.SelectedBlacklistMedia != null)
                        blacklistedMedia = blacklistedMedia.Union(rowSum.SelectedBlacklistMedia).ToList();

                    if (rowSum.MimeTypes != null)
                        mimeTypeListData = mimeTypeListData.Union(rowSum.MimeTypes).ToList();

                    if (rowSum.MediaTypeList != null)
                    {
                        // The media type list is not deduplicated, so a name that appears in two
                        // rows is added twice.
                        rowSum.MediaTypeList.ForEach(mediaName =>
                        {
                            // "MIME Types" has no MediaTypes row. It gets an entry with an empty
                            // ClassId and is not looked up.
                            if (mediaName == "MIME Types")
                            {
                                var mediaVal = new Valvarel.RemoteAdministrator.Models.DataContracts.MediaTypeDto();
                                mediaVal.Name = "MIME Types";
                                mediaVal.ClassId = "";
                                mediaTypeList.Add(mediaVal);
                            }
                            else
                            {
                                // Runs one database query per media name. A name with no matching
                                // row is dropped with no error.
                                var row = context.MediaTypes.FirstOrDefault(x => x.MediaName == mediaName);
                                if (row != null)
                                {
                                    var mediaVal = new Valvarel.RemoteAdministrator.Models.DataContracts.MediaTypeDto();
                                    mediaVal.Name = row.MediaName;
                                    mediaVal.ClassId = row.ClassId.ToString();
                                    mediaTypeList.Add(mediaVal);
                                }
                            }
                        });
                    }
                }
            }

            // Only the resolved type lists go into the output. The raw selections are cleared
            // further down.
            samplepolicy.MediaTypeEntries = mediaTypeList;
            samplepolicy.MimeTypeEntries = mimeTypeListData;
            // Each selected medium is matched by Id to a full whitelist entry. An Id with no
            // matching entry is skipped.
            foreach (var eachTrustedUsb in whitelistedMedia)
            {
                var usbData = externalList.FirstOrDefault(t=> t.Id == eachTrustedUsb.Id);
                if (usbData != null)
                {
                    Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.MediaWhitelistEntryClientDto sampleExtn = null;

                    // A SerialNumber entry becomes exactly one client entry, with null text fields
                    // replaced by empty strings.
                    if (usbData.ControlType == ExternalMediaControlType.SerialNumber)
                    {
                        sampleExtn = new Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.MediaWhitelistEntryClientDto()
                        {

                            SerialNumber = usbData.SerialNumber ?? string.Empty,
                            Vendor = usbData.Vendor ?? string.Empty,
                            Model = usbData.Model ?? string.Empty,
                            ControlType = usbData.ControlType,
                            MediaPermissionType = eachTrustedUsb.PermissionType,
                            IsAuthorizationPeriodEnable = usbData.IsAuthorizationPeriodEnable,
                            SumOfDayIds = usbData.SumOfDayIds,
                            IsAllDay = usbData.IsAllDay,
                            StartHour = usbData.StartHour,
                            StartMinute = usbData.StartMinute,
                            EndHour = usbData.EndHour,
                            EndMinute = usbData.EndMinute,

                        };
                        if (sampleExtn != null)
                            samplepolicy.WhitelistUsbMediaEntries.Add(sampleExtn);
                    }
                    else if (usbData.ControlType == ExternalMediaControlType.VendorAndModel)
                    {
                        // In VendorAndModel entries, the SerialNumber field holds a
                        // comma-separated list, and each non-empty piece becomes its own client
                        // entry. For example, "A,,B" gives two entries.
                        var vendorData = usbData.SerialNumber.Split(',');
                        foreach (var d in vendorData)
                        {
                            // Empty pieces come from doubled or trailing commas, so they are
                            // skipped.
                            if (!string.IsNullOrEmpty(d))
                            {
                                sampleExtn = new Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.MediaWhitelistEntryClientDto()
                                {

                                    SerialNumber = d ?? string.Empty,
                                    Vendor = usbData.Vendor ?? string.Empty,
                                    Model = usbData.Model ?? string.Empty,
                                    MediaPermissionType = eachTrustedUsb.PermissionType,
                                    ControlType = usbData.ControlType,
                                    IsAuthorizationPeriodEnable = usbData.IsAuthorizationPeriodEnable,
                                    SumOfDayIds = usbData.SumOfDayIds,
                                    IsAllDay = usbData.IsAllDay,
                                    StartHour = usbData.StartHour,
                                    StartMinute = usbData.StartMinute,
                                    EndHour = usbData.EndHour,
                                    EndMinute = usbData.EndMinute,

                                };
                                if (sampleExtn != null)
                                    samplepolicy.WhitelistUsbMediaEntries.Add(sampleExtn);
                            }

                        }
                    }

                }
            }
            // Blacklisted media follow the same matching and splitting as the whitelist, but carry
            // only the identity fields and CheckToContinue.
            foreach (var eachUsb in blacklistedMedia)
            {
                // Blacklisted media are looked up in the external blacklist, not in the whitelist.
                var usbData = externalBlackList.FirstOrDefault(t => t.Id == eachUsb.Id);
                if (usbData != null)
                {
                    Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.MediaBlacklistEntryClientDto usbDeviceBlack = null;
                    // Entries of any other control type produce nothing.
                    if (usbData.ControlType == ExternalMediaControlType.SerialNumber)
                    {
                        usbDeviceBlack = new Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.MediaBlacklistEntryClientDto()
                        {

                            ControlType = usbData.ControlType,
                            SerialNumber = usbData.SerialNumber ?? string.Empty,
                            Vendor = usbData.Vendor ?? string.Empty,
                            Model = usbData.Model ?? string.Empty,
                            CheckToContinue = eachUsb.CheckToContinue
                        };
                        if (usbDeviceBlack != null)
                            samplepolicy.BlacklistUsbMediaEntries.Add(usbDeviceBlack);
                    }
                    else if (usbData.ControlType == ExternalMediaControlType.VendorAndModel)
                    {
                        // The SerialNumber field is split on commas in the same way as for the
                        // whitelist.
                        var vendorData = usbData.SerialNumber.Split(',');
                        foreach (var d in vendorData)
                        {
                            if (!string.IsNullOrEmpty(d))
                            {
                                usbDeviceBlack = new Valvarel.RemoteAdministrator.AgentService.Models.DataContracts.MediaBlacklistEntryClientDto()
                                {

                                    ControlType = usbData.ControlType,
                                    SerialNumber = d ?? string.Empty,
                                    Vendor = usbData.Vendor ?? string.Empty,
                                    Model = usbData.Model ?? string.Empty,
                                    CheckToContinue = eachUsb.CheckToContinue
                                };
                                if (usbDeviceBlack != null)
                                    samplepolicy.BlacklistUsbMediaEntries.Add(usbDeviceBlack);
                            }
                        }
                    }
                }
            }
            // The selection inputs are cleared so that the agent receives only the resolved
            // entries. This runs only when no exception occurred earlier in the try.
            samplepolicy.SelectedWhitelistMedia = null;
            samplepolicy.SelectedBlacklistMedia = null;
            samplepolicy.MimeTypes = null;
            samplepolicy.MediaTypeList = null;
        }
        catch (Exception ex)
        {
            // The exception is passed to the shared handler, and its return value is not used.
            ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
        }

        // Serialization sits outside the try, so a policy is always returned. After an exception
        // it contains whatever was built before the failure.
        policyReturn = JsonConvert.SerializeObject(samplepolicy, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        return policyReturn;
    }

    /// <summary>
    /// Builds the blacklist in the older fingerprint-and-URL shape: MD5 values go into
    /// Fingerprints, and URLs go into Urls.
    /// </summary>
    public static string GenerateSharedBlacklistStringForMinVersion(List<IoCListItem> iocListEntries, List<DeviceBlackAndWhiteEntry> entrylistedDevices)
    {
        // Uses the whitelist DTO type, so this output has only the fingerprint and URL lists.
        var sharedBlacklist = new PolicySharedBlackAndWhitelistDto();
        foreach (var eachBlackEntry in iocListEntries)
        {
            // SHA-256 has no case in this switch, so SHA-256 entries are dropped here, together
            // with file paths and processes.
            switch (eachBlackEntry.IoCType)
            {
                case IoCType.MD5:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Fingerprint))
                        sharedBlacklist.Fingerprints.Add(new ListFingerprint(eachBlackEntry.Fingerprint));
                    break;
                case IoCType.Url:
                    if (!string.IsNullOrEmpty(eachBlackEntry.Url))
                        sharedBlacklist.Urls.Add(new ListUrlAddress(eachBlackEntry.Url));
                    break;
                // These types have no field in this shape, so they are listed only to make it
                // plain that they are ignored.
                case IoCType.FilePath:
                case IoCType.WindowsProcess:
                case IoCType.LinuxProcess:
                    break;
            }
        }

        foreach (var entrylistedDevice in entrylistedDevices)
        {
            if (entrylistedDevice.IoCListItem != null)
            {
                switch (entrylistedDevice.IoCListItem.IoCType)
                {
                    // Inside the switch, continue skips to the next device entry, so these types
                    // add nothing.
                    case IoCType.FilePath:
                    case IoCType.WindowsProcess:
                    case IoCType.LinuxProcess:
                        continue;
                    case IoCType.MD5:
                        // Device MD5 values are compared against Fingerprints, which so far holds
                        // only MD5 values, because SHA-256 is never added.
                        if (string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Fingerprint) || sharedBlacklist.Fingerprints.Any(x => x.Fingerprint == entrylistedDevice.IoCListItem.Fingerprint))
                            continue;

                        sharedBlacklist.Fingerprints.Add(new ListFingerprint(entrylistedDevice.IoCListItem.Fingerprint));
                        break;
                    case IoCType.Url:
                        // A device URL is added only if it is non-empty and not already present,
                        // whether from the shared list or from an earlier device.
                        if (!string.IsNullOrEmpty(entrylistedDevice.IoCListItem.Url) && !sharedBlacklist.Urls.Any(x => x.Url == entrylistedDevice.IoCListItem.Url))
                        {
                            sharedBlacklist.Urls.Add(new ListUrlAddress(entrylistedDevice.IoCListItem.Url));
                        }

                        break;
                }
            }
        }

        // Serialized with the same camelCase settings as the full blacklist.
        var result = JsonConvert.SerializeObject(sharedBlacklist, new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        return result;
    }
}
