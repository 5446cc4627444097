/*
 * Builds the settings that an agent receives by combining the stored settings with the policies
 * assigned to it. ManagePolicies loads the base settings and the device, group and user
 * assignments into a PolicyManagement object. One of the two builders then reads that object and
 * picks a single policy source. It merges that source's policy properties into PolicyEntries in
 * Ordinal order and lays them over the base SettingEntries. The result is wrapped in a DTO with
 * license, update-server and, for desktop agents, threat and policy-version data, and a delayed
 * update check may be scheduled. ManagePolicies has to run first on a given pm, because it sets
 * IsFirst and fills the lists the builders read; IsOutOfOfficeEnabled is read here but never set.
 */
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Updater;
using Valvarel.RemoteAdministrator.AgentService.Workflow;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.AgentService.Helpers;

/// <summary>
/// Holds no state of its own. Every method works through its arguments, the database context and
/// the static helpers it calls, and the builders share their working data only through the pm they
/// are given.
/// </summary>
public static class PolicyHelper
{
    /// <summary>
    /// Fills pm for one agent before the settings are built: the stored settings as base entries,
    /// the policies assigned to the agent's device and to its group, and, when the agent names its
    /// signed-in user, that user's policies; each list in assignment order.
    /// </summary>
    internal static async Task ManagePolicies(ValvarelDbContext context, Agent agent, PolicyManagement pm, string activeUser = null)
    {
        // IsFirst is reset here so that the first policy a builder applies seeds PolicyEntries
        // instead of being merged into them.
        pm.IsFirst = true;
        // Loads the whole Settings table and assigns a new list, so any base entries left from an
        // earlier call are replaced, not extended. Every later merge step edits this list in
        // place.
        pm.SettingEntries = (await context.Settings.ToListAsync()).Select(x => new SettingEntry(x.Key, x.Value)).ToList();

        // A Device navigation that is already loaded is used directly; otherwise the device is
        // looked up by DeviceId. The device found by the query is not assigned to agent.Device, so
        // that property stays as it was.
        var device = agent.Device ?? await context.Devices.FirstOrDefaultAsync(x => x.Id == agent.DeviceId);
        // Without a device, the method returns before any policy list is assigned. User policies
        // are not loaded either, even when activeUser is given.
        if (device == null)
            return;

        // Include and ThenInclude bring each assignment's Policy and its PolicyProperties into the
        // same query, and the builders iterate those properties. Sorting by Ordinal ascending
        // fixes the order in which the builders apply the policies.
        pm.DevicePolicies = await context.DevicePolicies.Include(x => x.Policy).ThenInclude(x => x.PolicyProperties)
            .Where(x => x.DeviceId == device.Id).OrderBy(x => x.Ordinal).ToListAsync();
        // A device with no group leaves GroupPolicies as it was before this call.
        if (device.GroupId != null)
        {
            pm.GroupPolicies = await context.GroupPolicies.Include(x => x.Policy).ThenInclude(x => x.PolicyProperties)
                .Where(x => x.GroupId == device.GroupId).OrderBy(x => x.Ordinal).ToListAsync();
        }
        if (!string.IsNullOrEmpty(activeUser))
        {
            // Users are matched by their Name against activeUser, not by an id. The filter runs
            // inside the database query.
            pm.UserPolicies = await context.UserPolicies.Include(x => x.Policy).ThenInclude(x => x.PolicyProperties)
                .Where(x => x.User.Name == activeUser).OrderBy(x => x.Ordinal).ToListAsync();
        }
    }

    /// <summary>
    /// Builds the mobile agent's settings from the first non-empty policy source: device policies,
    /// then group policies, otherwise the base settings alone. It mutates pm (PolicyEntries,
    /// SettingEntries, IsFirst), so a given pm should be passed to only one call.
    /// </summary>
    internal static async Task<SettingAgentMobileDto> GetSettingsOfPolicyForMobile(ValvarelDbContext context, Agent agent, PolicyManagement pm)
    {
        // Device policies take precedence. When at least one exists, group policies are not read
        // in this call, even if every device policy is then skipped by the out-of-office checks;
        // in that case PolicyEntries stays empty and only the base settings reach the agent.
        if (pm.DevicePolicies.Any())
        {
            foreach (var assignPolicy in pm.DevicePolicies)
            {
                // With out-of-office on, any policy that explicitly overrides IsOutOfOfficeEnabled
                // is skipped.
                if (pm.IsOutOfOfficeEnabled)
                {
                    var isOutOfOfficeForced = assignPolicy.Policy.PolicyProperties.Any(x => x.Name == "IsOutOfOfficeEnabled" && x.State == PolicyPropertyState.Forced);
                    if (isOutOfOfficeForced)
                    {
                        continue;
                    }
                }
                // With out-of-office off, a policy whose IsOutOfOfficeEnabled is a Forced set
                // to false is skipped. bool.Parse throws on any value other than "true" or
                // "false", in any case.
                if (!pm.IsOutOfOfficeEnabled)
                {
                    var policyProperty = assignPolicy.Policy.PolicyProperties.FirstOrDefault(x => x.Name == "IsOutOfOfficeEnabled");
                    if (policyProperty != null && policyProperty.State == PolicyPropertyState.Forced && !bool.Parse(policyProperty.Value))
                    {
                        continue;
                    }
                }
                // Properties in Disabled state never take part in the merge.
                foreach (var policyProperty in assignPolicy.Policy.PolicyProperties.Where(x => x.State != PolicyPropertyState.Disabled))
                {
                    // The first applied policy seeds the entries as they are. IsFirst lives on pm,
                    // so it also governs later loops over the same pm.
                    if (pm.IsFirst)
                    {
                        // In the seeding pass there is no check for existing keys, so a name that
                        // appears twice in the first applied policy gives two entries.
                        pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                    }
                    else
                    {
                        // An entry already in Enabled state is excluded from this scan, so once a
                        // key is merged, later policies never change it.
                        var list = pm.PolicyEntries.Where(x => x.State != PolicyPropertyState.Enabled);
                        // list is a deferred query, so each entry's state is tested when the loop
                        // reaches it. For example, with a policy A that has key K as Forced "30"
                        // and a policy B that has K as Enabled "60", the Forced entry passes the
                        // filter and matches, and it becomes "60" in Enabled state.
                        foreach (var entry in list)
                        {
                            if (entry.Key == policyProperty.Name)
                            {
                                // A later Enabled property replaces the entry and locks it through
                                // the filter above. The continue only moves to the next entry,
                                // because keys are not assumed unique.
                                if (policyProperty.State == PolicyPropertyState.Enabled)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                    continue;
                                }
                                // A Forced entry is replaced only by a later non-Forced,
                                // non-Disabled property. A second Forced for the same key leaves
                                // the first value in place.
                                if (entry.State == PolicyPropertyState.Forced && policyProperty.State != PolicyPropertyState.Forced)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                }
                            }
                        }
                        // Keys seen for the first time are appended with their own state, so later
                        // policies can still act on them.
                        var hasPolicyEntry = pm.PolicyEntries.Any(x => x.Key == policyProperty.Name);
                        if (!hasPolicyEntry)
                        {
                            pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                        }
                    }
                }
                // IsFirst is cleared even when a policy had no non-Disabled properties. A policy
                // skipped by the out-of-office checks never reaches this line.
                pm.IsFirst = false;
            }
            // Each merged policy entry is now laid over the base list in PolicyEntries order. Only
            // its value is used from here on; its Forced or Enabled state no longer matters.
            foreach (var policyEntry in pm.PolicyEntries)
            {
                // The lookup ignores case, but the switch below compares settingEntry.Key exactly.
                // A base key that differs only in case from these names takes the policy value
                // without combining.
                var settingEntry = pm.SettingEntries.FirstOrDefault(x => x.Key.ToLowerInvariant() == policyEntry.Key.ToLowerInvariant());
                if (settingEntry != null)
                {
                    // The matched base entry is removed first. The three keys handled below are
                    // combined with the policy value; any other base key matched by a policy entry
                    // takes the policy value.
                    pm.SettingEntries.Remove(settingEntry);
                    // A matched entry is added back at the end of SettingEntries under the base
                    // entry's spelling of the key. So a policy key that differs only in case ends
                    // up with the base spelling.
                    switch (settingEntry.Key)
                    {
                        case "ExcludedExtensions":
                            // Exclusions are combined, not replaced. For example, base "exe|dll"
                            // with policy "tmp" gives "exe|dll|tmp".
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, settingEntry.Value + "|" + policyEntry.Value));
                            break;
                        case "MaxFileSizeForScanning":
                            // A "0" on either side wins. Otherwise the larger number is kept: 10
                            // and 25 give 25, and 0 and 25 give 0. Convert.ToInt32 throws on
                            // non-numeric text.
                            var returnMaxFilseSizeForScanningValue = settingEntry.Value == "0" || policyEntry.Value == "0" ? "0" : Convert.ToInt32(settingEntry.Value) < Convert.ToInt32(policyEntry.Value) ? policyEntry.Value : settingEntry.Value;
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, returnMaxFilseSizeForScanningValue));
                            break;
                        case "EnableDeviceControl":
                            var valuesList = new List<string>();
                            // Both USB tables are loaded in full each time this key is merged, and
                            // the base and policy values are both passed for combination.
                            var trustedUsbList = await context.UsbEntries.ToListAsync();
                            var usbBlacklistEntries = await context.UsbBlacklistEntries.ToListAsync();
                            valuesList.Add(settingEntry.Value);
                            valuesList.Add(policyEntry.Value);
                            // GenerateDeviceControl also receives the context. Its returned string
                            // becomes the single value for this key and replaces both inputs.
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, AgentHelper.GenerateDeviceControl(context, trustedUsbList, usbBlacklistEntries, valuesList)));
                            break;
                        default:
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, policyEntry.Value));
                            break;
                    }
                }
                else
                {
                    // Policy keys with no base entry are added as they are.
                    pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, policyEntry.Value));
                }
            }

            // The DTO is built from the final SettingEntries, after every policy value has been
            // applied to it.
            var settingsOfMobileAgent = new SettingAgentMobileDto(pm.SettingEntries);
            // Converts the license expiry to Unix seconds. For example, 1970-01-02 00:00 gives
            // 86400. DateTime subtraction ignores Kind, so a local-time value is treated as if it
            // were UTC.
            var dt = settingsOfMobileAgent.LicenseExpireTime;
            var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // TotalSeconds is a double, and Convert.ToInt64 rounds it to the nearest whole second
            // with ties going to the even number, so 1.5 seconds becomes 2 and 2.5 becomes 2.
            // Dates before 1970 give negative values.
            long diff = Convert.ToInt64((dt - start).TotalSeconds);
            settingsOfMobileAgent.LicenseExpireTimeLong = diff;

            // The update-server value is transformed only when the merged settings hold a
            // non-empty one. Otherwise it passes through unchanged as null or empty.
            if (!String.IsNullOrEmpty(settingsOfMobileAgent.UpdateServers))
            {
                // true selects the mobile form of the update server list; the desktop paths pass
                // false.
                settingsOfMobileAgent.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settingsOfMobileAgent.UpdateServers,true);
            }

            // This is a separate query on the stored Settings table, not a lookup in the merged
            // list. A policy entry with the same key therefore has no effect on whether a check is
            // scheduled.
            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            // A missing or unparseable DoesHaveLocalUpdate setting means no update check is
            // scheduled.
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                // The check runs about 10 seconds later without being awaited. A new one is
                // scheduled on every call, so repeated requests queue repeated checks.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () =>
                {
                    // agent is captured by the closure, so agent.Id is read when the check runs,
                    // not when it is scheduled.
                    await new ValvarelUpdater().CheckUpdateForAgent(agent.Id);
                }, true);
            }
            return settingsOfMobileAgent;
        }
        else if (pm.GroupPolicies.Any())
        {
            // This branch is reached only when the device has no device policies at all. The
            // group's assignments are applied in Ordinal order under the same skip and merge rules
            // as the device branch.
            foreach (var assignPolicy in pm.GroupPolicies)
            {

                // As with device policies, out-of-office on skips any group policy that forces
                // IsOutOfOfficeEnabled, whatever value it forces, true or false.
                if (pm.IsOutOfOfficeEnabled)
                {
                  var isOutOfOfficeForced = assignPolicy.Policy.PolicyProperties.Any(x => x.Name == "IsOutOfOfficeEnabled" && x.State == PolicyPropertyState.Forced);
                  if (isOutOfOfficeForced)
                  {
                      continue;
                  }
                }
                if (!pm.IsOutOfOfficeEnabled)
                {
                    var policyProperty = assignPolicy.Policy.PolicyProperties.FirstOrDefault(x => x.Name == "IsOutOfOfficeEnabled");
                    // For example, a group policy that holds IsOutOfOfficeEnabled as Forced
                    // "false" is skipped here. One that holds it as Enabled "false", or as Forced
                    // "TRUE", is applied.
                    if (policyProperty != null && policyProperty.State == PolicyPropertyState.Forced && !bool.Parse(policyProperty.Value))
                    {
                        continue;
                    }
                }
                foreach (var policyProperty in assignPolicy.Policy.PolicyProperties.Where(x => x.State != PolicyPropertyState.Disabled))
                {
                    if (pm.IsFirst)
                    {
                        pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                    }
                    else
                    {
                        var list = pm.PolicyEntries.Where(x => x.State != PolicyPropertyState.Enabled);
                        // For example, take group policies A, B and C in Ordinal order, with key K
                        // as Forced "1", Forced "2" and Enabled "3". After B, K still holds "1". C
                        // turns it into "3" in Enabled state, and no later policy can change it.
                        foreach (var entry in list)
                        {
                            if (entry.Key == policyProperty.Name)
                            {
                                if (policyProperty.State == PolicyPropertyState.Enabled)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                    continue;
                                }
                                if (entry.State == PolicyPropertyState.Forced && policyProperty.State != PolicyPropertyState.Forced)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                }
                            }
                        }
                        // This check scans all entries, including the Enabled ones the loop above
                        // filtered out. So an Enabled key is never appended a second time.
                        var hasPolicyEntry = pm.PolicyEntries.Any(x => x.Key == policyProperty.Name);
                        if (!hasPolicyEntry)
                        {
                            pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                        }
                    }
                }
                pm.IsFirst = false;
            }
            foreach (var policyEntry in pm.PolicyEntries)
            {
                // For example, a policy key "excludedextensions" matches the base
                // "ExcludedExtensions". The switch then sees the base spelling, so the two lists
                // are still joined instead of replaced.
                var settingEntry = pm.SettingEntries.FirstOrDefault(x => x.Key.ToLowerInvariant() == policyEntry.Key.ToLowerInvariant());
                if (settingEntry != null)
                {
                    pm.SettingEntries.Remove(settingEntry);
                    switch (settingEntry.Key)
                    {
                        case "ExcludedExtensions":
                            // An empty policy value leaves a trailing separator in the result, for
                            // example "exe|" from base "exe".
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, settingEntry.Value + "|" + policyEntry.Value));
                            break;
                        case "MaxFileSizeForScanning":
                            // Only the exact text "0" counts as zero. "00" is parsed and compared
                            // as a number, so "00" with "25" gives "25". Equal numbers keep the
                            // base text.
                            var returnMaxFilseSizeForScanningValue = settingEntry.Value == "0" || policyEntry.Value == "0" ? "0" : Convert.ToInt32(settingEntry.Value) < Convert.ToInt32(policyEntry.Value) ? policyEntry.Value : settingEntry.Value;
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, returnMaxFilseSizeForScanningValue));
                            break;
                        case "EnableDeviceControl":
                            var valuesList = new List<string>();
                            var trustedUsbList = await context.UsbEntries.ToListAsync();
                            var usbBlacklistEntries = await context.UsbBlacklistEntries.ToListAsync();
                            valuesList.Add(settingEntry.Value);
                            valuesList.Add(policyEntry.Value);
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, AgentHelper.GenerateDeviceControl(context, trustedUsbList, usbBlacklistEntries, valuesList)));
                            break;
                        default:
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, policyEntry.Value));
                            break;
                    }
                }
                else
                {
                    // Entries added this way keep the policy's own spelling of the key.
                    pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, policyEntry.Value));
                }
            }
            // From here on, the group branch finishes the same way as the device branch: the DTO,
            // the Unix expiry, the mobile update servers and the optional delayed update check.
            var settingsOfMobileAgent = new SettingAgentMobileDto(pm.SettingEntries);
            var dt = settingsOfMobileAgent.LicenseExpireTime;
            var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long diff = Convert.ToInt64((dt - start).TotalSeconds);
            settingsOfMobileAgent.LicenseExpireTimeLong = diff;

            if (!String.IsNullOrEmpty(settingsOfMobileAgent.UpdateServers))
            {
                settingsOfMobileAgent.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settingsOfMobileAgent.UpdateServers,true);
            }

            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            // TryParse accepts "true" in any letter case, with surrounding spaces. Any other text,
            // such as "1" or "yes", counts as no local update, and nothing is scheduled.
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () => { await new ValvarelUpdater().CheckUpdateForAgent(agent.Id); }, true);
            }
            return settingsOfMobileAgent;
        }
        else
        {
            // With no policies, only the base settings are converted; the expiry, update servers
            // and update check are handled as in the branches above.
            var settingsOfMobileAgent = new SettingAgentMobileDto(pm.SettingEntries);
            // The expiry is converted from whatever the base settings produced in the DTO, because
            // no policy values were applied on this path.
            var dt = settingsOfMobileAgent.LicenseExpireTime;
            var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long diff = Convert.ToInt64((dt - start).TotalSeconds);
            settingsOfMobileAgent.LicenseExpireTimeLong = diff;

            if (!String.IsNullOrEmpty(settingsOfMobileAgent.UpdateServers))
            {
                settingsOfMobileAgent.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settingsOfMobileAgent.UpdateServers,true);
            }

            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () => { await new ValvarelUpdater().CheckUpdateForAgent(agent.Id); }, true);
            }
            return settingsOfMobileAgent;
        }
    }
    
    /// <summary>
    /// Builds desktop agent settings. Source order: user policies (only for recent enough engines),
    /// then device policies, then group policies, otherwise the base settings. It mutates pm the
    /// same way the mobile method does.
    /// </summary>
    internal static async Task<SettingAgentDto> GetSettingsOfPolicyForAgent(ValvarelDbContext context, Agent agent, PolicyManagement pm)
    {
        // engineBuildNumber stays 0 when there is no engine version or its last part is not a
        // number. That keeps the user-policy branch closed unless the threshold is below 0.
        var engineBuildNumber = 0;
        if (agent.AntivirusEngineVersion != null)
        {
            // Only the last dot-separated part is used. For example, "3.2.0.1587" gives 1587, and
            // "3.2" gives 2.
            var agentAppVersion = agent.AntivirusEngineVersion.Split(".");
            // TryParse sets the out value to 0 when it fails, so "1.0.beta" leaves
            // engineBuildNumber at 0. The result of TryParse is not checked, because that 0 is the
            // wanted fallback.
            int.TryParse(agentAppVersion[^1], out engineBuildNumber);
        }
        // Collects the Version of each policy applied in the chosen branch and becomes
        // PolicyVersion. It stays empty on the path with no policies.
        List<string> policyVersions = new List<string>();

        // User policies apply only when engineBuildNumber is strictly greater than the threshold.
        // If they do apply, this branch returns, and device and group policies are never consulted.
        if (pm.UserPolicies.Any() && engineBuildNumber > GeneralVariables.MinAppVersionForDeviceControl)
        {
            // This flag is set before merging, so it reaches the agent even if every user policy
            // is skipped below.
            pm.IsAssignToUserEnabled = true;
            // For example, if an engine build of 1587 is above the threshold and two user policies
            // are assigned, only they are merged here. Device and group policies are then ignored
            // even if both user policies are skipped.
            foreach (var assignPolicy in pm.UserPolicies)
            {
                // With out-of-office on, a user policy that forces IsOutOfOfficeEnabled is
                // skipped, whatever value it forces.
                if (pm.IsOutOfOfficeEnabled)
                {
                    var isOutOfOfficeForced = assignPolicy.Policy.PolicyProperties.Any(x => x.Name == "IsOutOfOfficeEnabled" && x.State == PolicyPropertyState.Forced);
                    if (isOutOfOfficeForced)
                    {
                        continue;
                    }
                }
                if (!pm.IsOutOfOfficeEnabled)
                {
                    var policyProperty2 = assignPolicy.Policy.PolicyProperties.FirstOrDefault(x => x.Name == "IsOutOfOfficeEnabled");
                    // Unlike the other branches, this test skips a user policy whose
                    // IsOutOfOfficeEnabled is true and not in Forced state. The lookup assumes
                    // the property exists on every user policy; a missing property throws here.
                    if (policyProperty2!.State != PolicyPropertyState.Forced && bool.Parse(policyProperty2.Value))
                    {
                        continue;
                    }
                }
                foreach (var policyProperty in assignPolicy.Policy.PolicyProperties.Where(x => x.State != PolicyPropertyState.Disabled))
                {
                    if (pm.IsFirst)
                    {
                        pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                    }
                    else
                    {
                        // Entries are matched by exact key here, unlike the case-insensitive
                        // lookup against the base settings further down.
                        var list = pm.PolicyEntries.Where(x => x.State != PolicyPropertyState.Enabled);
                        foreach (var entry in list)
                        {
                            if (entry.Key == policyProperty.Name)
                            {
                                if (policyProperty.State == PolicyPropertyState.Enabled)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                    continue;
                                }
                                if (entry.State == PolicyPropertyState.Forced && policyProperty.State != PolicyPropertyState.Forced)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                }
                            }
                        }
                        var hasPolicyEntry = pm.PolicyEntries.Any(x => x.Key == policyProperty.Name);
                        if (!hasPolicyEntry)
                        {
                            pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                        }
                    }
                }
                pm.IsFirst = false;
                // Only policies that were actually applied contribute their version, in the order
                // they were applied.
                if (assignPolicy != null && assignPolicy.Policy?.Version != null)
                {
                    // For example, two applied policies with versions "4" and "7", plus one
                    // skipped policy, give PolicyVersion ["4", "7"].
                    policyVersions.Add(assignPolicy.Policy?.Version);
                }
            }
            foreach (var policyEntry in pm.PolicyEntries)
            {
                var settingEntry = pm.SettingEntries.FirstOrDefault(x => x.Key.ToLowerInvariant() == policyEntry.Key.ToLowerInvariant());
                if (settingEntry != null)
                {
                    pm.SettingEntries.Remove(settingEntry);
                    switch (settingEntry.Key)
                    {
                        case "ExcludedExtensions":
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, settingEntry.Value + "|" + policyEntry.Value));
                            break;
                        case "MaxFileSizeForScanning":
                            var returnMaxFilseSizeForScanningValue = settingEntry.Value == "0" || policyEntry.Value == "0" ? "0" : Convert.ToInt32(settingEntry.Value) < Convert.ToInt32(policyEntry.Value) ? policyEntry.Value : settingEntry.Value;
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, returnMaxFilseSizeForScanningValue));
                            break;
                        case "EnableDeviceControl":
                            var valuesList = new List<string>();
                            var trustedUsbList = await context.UsbEntries.ToListAsync();
                            var usbBlacklistEntries = await context.UsbBlacklistEntries.ToListAsync();
                            valuesList.Add(settingEntry.Value);
                            valuesList.Add(policyEntry.Value);
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, AgentHelper.GenerateDeviceControl(context, trustedUsbList, usbBlacklistEntries, valuesList)));
                            break;
                        default:
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, policyEntry.Value));
                            break;
                    }
                }
                else
                {
                    // When IsAssignToUserEnabled comes only from policy, the user name of the
                    // first user policy is sent alongside it.
                    if (policyEntry.Key == "IsAssignToUserEnabled")
                    {
                        // The name comes from the first user assignment by Ordinal, even when that
                        // policy was skipped by the out-of-office checks. It is added before the
                        // IsAssignToUserEnabled entry itself.
                        pm.SettingEntries.Add(new SettingEntry("UserNameForUserPolicy", pm.UserPolicies.FirstOrDefault().User.Name));
                    }
                    // On this path, LogServers and LogServerSelection pass through as raw policy
                    // values. Only the device and group paths turn them into host lists.
                    pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, policyEntry.Value));
                }
            }
            var settings = new SettingAgentDto(pm.SettingEntries);
            // License data from the remote licensed user overrides whatever the merged settings
            // held. With no licensed user, the merged values stay as they are.
            var licensedUser = await RemoteLicensedUserHelper.GetRemoteLicensedUser(context, agent.Device);
            if (licensedUser != null)
            {
                // The two expiry fields are replaced only when the licensed user has an expiry.
                // The key and cloud-scan fields are replaced whenever a licensed user exists.
                if (licensedUser.ExpireTime.HasValue)
                {
                    var dt = licensedUser.ExpireTime.Value;
                    var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    long diff = Convert.ToInt64((dt - start).TotalSeconds);
                    settings.LicenseExpireTimeLong = diff;
                    // ExpireTime.ToString uses the current culture, so its format depends on the
                    // server.
                    settings.LicenseExpireTime = licensedUser.ExpireTime.ToString();
                }
                settings.LicenseKey = licensedUser.LicenseKey;
                // CloudScanType is sent as its underlying integer value.
                settings.LicenseCloudScanType = (int)licensedUser.CloudScanType;
                settings.CloudScanFileMB = licensedUser.CloudScanFileMB;
                settings.CloudScanHashMB = licensedUser.CloudScanHashMB;
            }

            if (!String.IsNullOrEmpty(settings.UpdateServers))
            {
                settings.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settings.UpdateServers,false);
            }

            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () => { await new ValvarelUpdater().CheckUpdateForAgent(agent.Id); }, true);
            }

            // The latest threat version is read on every call and sent with the settings.
            settings.RedisLastVersion = RedisHelper.GetThreatsLastVersion();
            settings.PolicyVersion = policyVersions;
            return settings;
        }
        // This path is reached only when the user-policy branch did not run.
        if (pm.DevicePolicies.Any())
        {
            // An agent whose engine build is not above the threshold also reaches this branch,
            // even when user policies are assigned to its signed-in user.
            foreach (var assignPolicy in pm.DevicePolicies)
            {
                if (pm.IsOutOfOfficeEnabled)
                {
                    // Device policies are filtered by value, not by state. With out-of-office on,
                    // any policy whose IsOutOfOfficeEnabled is not "true" (case-insensitive) is
                    // skipped, whatever its state.
                    var isOutOfOfficeOff = assignPolicy.Policy.PolicyProperties.Any(x => x.Name == "IsOutOfOfficeEnabled" && x.Value.ToLowerInvariant() != "true");
                    // For example, with out-of-office on, a device policy whose
                    // IsOutOfOfficeEnabled is Enabled "false" is skipped. A policy without that
                    // property is applied.
                    if (isOutOfOfficeOff)
                    {
                        continue;
                    }
                }
                if (!pm.IsOutOfOfficeEnabled)
                {
                    // With out-of-office off, device policies whose IsOutOfOfficeEnabled is "true"
                    // are skipped.
                    var isOutOfOfficeOn = assignPolicy.Policy.PolicyProperties.Any(x => x.Name == "IsOutOfOfficeEnabled" && x.Value.ToLowerInvariant() == "true");
                    if (isOutOfOfficeOn)
                    {
                        continue;
                    }
                }
                foreach (var policyProperty in assignPolicy.Policy.PolicyProperties.Where(x => x.State != PolicyPropertyState.Disabled))
                {
                    if (pm.IsFirst)
                    {
                        pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                    }
                    else
                    {
                        // Because each entry is tested as the loop reaches it, duplicate keys from
                        // the seeding pass are all updated. For example, two entries named K that
                        // are both Forced take the value of a later Enabled K.
                        var list = pm.PolicyEntries.Where(x => x.State != PolicyPropertyState.Enabled);
                        foreach (var entry in list)
                        {
                            if (entry.Key == policyProperty.Name)
                            {
                                if (policyProperty.State == PolicyPropertyState.Enabled)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                    continue;
                                }
                                if (entry.State == PolicyPropertyState.Forced && policyProperty.State != PolicyPropertyState.Forced)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                }
                            }
                        }
                        var hasPolicyEntry = pm.PolicyEntries.Any(x => x.Key == policyProperty.Name);
                        if (!hasPolicyEntry)
                        {
                            pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                        }
                    }
                }
                pm.IsFirst = false;
                // The version is recorded after the merge, and only for policies that passed the
                // out-of-office checks above.
                if (assignPolicy != null && assignPolicy.Policy?.Version != null)
                {
                    policyVersions.Add(assignPolicy.Policy?.Version);
                }
            }
            foreach (var policyEntry in pm.PolicyEntries)
            {
                var settingEntry = pm.SettingEntries.FirstOrDefault(x => x.Key.ToLowerInvariant() == policyEntry.Key.ToLowerInvariant());
                if (settingEntry != null)
                {
                    pm.SettingEntries.Remove(settingEntry);
                    switch (settingEntry.Key)
                    {
                        case "ExcludedExtensions":
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, settingEntry.Value + "|" + policyEntry.Value));
                            break;
                        case "MaxFileSizeForScanning":
                            var returnMaxFilseSizeForScanningValue = settingEntry.Value == "0" || policyEntry.Value == "0" ? "0" : Convert.ToInt32(settingEntry.Value) < Convert.ToInt32(policyEntry.Value) ? policyEntry.Value : settingEntry.Value;
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, returnMaxFilseSizeForScanningValue));
                            break;
                        case "EnableDeviceControl":
                            var valuesList = new List<string>();
                            var trustedUsbList = await context.UsbEntries.ToListAsync();
                            var usbBlacklistEntries = await context.UsbBlacklistEntries.ToListAsync();
                            valuesList.Add(settingEntry.Value);
                            valuesList.Add(policyEntry.Value);
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, AgentHelper.GenerateDeviceControl(context, trustedUsbList, usbBlacklistEntries, valuesList)));
                            break;
                        default:
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, policyEntry.Value));
                            break;
                    }
                }
                else if (policyEntry.Key == "LogServers")
                {
                    // LogServers is resolved only when the base settings do not already hold it.
                    // Without a LogServerSelection entry, it is left out of the result.
                    var logServers = context.ValvarelServers.Where(x => x.Type == ValvarelServerType.LogServer).ToList();
                    // LogServerSelection is read from the merged policy entries. So its final
                    // value, after the Forced and Enabled rules, decides which mode is used.
                    var option = pm.PolicyEntries.FirstOrDefault(x => x.Key == "LogServerSelection");
                    if (option != null)
                    {
                        var hostsList = new List<string>();
                        // Selection "1" sends only the listed servers. For example, a value of
                        // "3,7" gives the hosts of servers 3 and 7, joined by "|".
                        if (option.Value == "1")
                        {
                            pm.SettingEntries.Add(new SettingEntry("IsSendToAllServers", "false"));
                            foreach (var server in logServers)
                            {
                                // The id list is split again for each server, and ids are compared
                                // as exact text. For example, "3, 7" matches server 3 but not
                                // server 7, because " 7" keeps its space.
                                var idList = policyEntry.Value.Split(',').ToList();
                                if (idList.Contains(server.Id.ToString()))
                                {
                                    // Hosts are added in the order the query returns servers, not
                                    // in the order of the ids. Ids with no matching log server are
                                    // dropped.
                                    hostsList.Add(server.Host.ToString());
                                }
                            }
                            pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, string.Join("|", hostsList)));
                        }
                        else if (option.Value == "2")
                        {
                            // Selection "2" sends every log server, whatever ids the policy lists.
                            pm.SettingEntries.Add(new SettingEntry("IsSendToAllServers", "true"));
                            hostsList = logServers.Select(x => x.Host).ToList();
                        }
                        // This line runs for every selection value. For any value other than "1"
                        // or "2", LogServers is added as an empty string and no IsSendToAllServers
                        // entry is added.
                        pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, string.Join("|", hostsList)));
                    }
                }
                else if (policyEntry.Key != "LogServerSelection")
                {
                    // A LogServerSelection with no base entry is handled above and never sent as a
                    // setting of its own. Every other new key is added as it is.
                    pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, policyEntry.Value));
                }
            }
            var settings = new SettingAgentDto(pm.SettingEntries);
            var licensedUser = await RemoteLicensedUserHelper.GetRemoteLicensedUser(context, agent.Device);
            if (licensedUser != null)
            {
                if (licensedUser.ExpireTime.HasValue)
                {
                    var dt = licensedUser.ExpireTime.Value;
                    var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    long diff = Convert.ToInt64((dt - start).TotalSeconds);
                    settings.LicenseExpireTimeLong = diff;
                    settings.LicenseExpireTime = licensedUser.ExpireTime.ToString();
                }
                settings.LicenseKey = licensedUser.LicenseKey;
                settings.LicenseCloudScanType = (int)licensedUser.CloudScanType;
                settings.CloudScanFileMB = licensedUser.CloudScanFileMB;
                settings.CloudScanHashMB = licensedUser.CloudScanHashMB;
            }

            if (!String.IsNullOrEmpty(settings.UpdateServers))
            {
                settings.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settings.UpdateServers,false);
            }

            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () => { await new ValvarelUpdater().CheckUpdateForAgent(agent.Id); }, true);
            }
            settings.RedisLastVersion = RedisHelper.GetThreatsLastVersion();
            settings.PolicyVersion = policyVersions;
            return settings;
        }
        else if (pm.GroupPolicies.Any())
        {
            // Group policies are used only when the user branch did not run and no device policy
            // exists. Unlike the device path, the out-of-office filtering here depends on the
            // Forced state, as in the mobile method.
            foreach (var assignPolicy in pm.GroupPolicies)
            {
                if (pm.IsOutOfOfficeEnabled)
                {
                    var isOutOfOfficeForced = assignPolicy.Policy.PolicyProperties.Any(x => x.Name == "IsOutOfOfficeEnabled" && x.State == PolicyPropertyState.Forced);
                    if (isOutOfOfficeForced)
                    {
                        continue;
                    }
                }
                if (!pm.IsOutOfOfficeEnabled)
                {
                    var policyProperty = assignPolicy.Policy.PolicyProperties.FirstOrDefault(x => x.Name == "IsOutOfOfficeEnabled");
                    // For example, with out-of-office off, a group policy with Forced "true" is
                    // applied here. The device path would skip any policy whose value is "true".
                    if (policyProperty != null && policyProperty.State == PolicyPropertyState.Forced && !bool.Parse(policyProperty.Value))
                    {
                        continue;
                    }
                }
                foreach (var policyProperty in assignPolicy.Policy.PolicyProperties.Where(x => x.State != PolicyPropertyState.Disabled))
                {
                    if (pm.IsFirst)
                    {
                        pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                    }
                    else
                    {
                        var list = pm.PolicyEntries.Where(x => x.State != PolicyPropertyState.Enabled);
                        foreach (var entry in list)
                        {
                            if (entry.Key == policyProperty.Name)
                            {
                                if (policyProperty.State == PolicyPropertyState.Enabled)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                    continue;
                                }
                                if (entry.State == PolicyPropertyState.Forced && policyProperty.State != PolicyPropertyState.Forced)
                                {
                                    entry.Value = policyProperty.Value;
                                    entry.State = policyProperty.State;
                                }
                            }
                        }
                        var hasPolicyEntry = pm.PolicyEntries.Any(x => x.Key == policyProperty.Name);
                        if (!hasPolicyEntry)
                        {
                            pm.PolicyEntries.Add(new PolicySettingEntry(policyProperty.Name, policyProperty.Value, policyProperty.State));
                        }
                    }
                }
                pm.IsFirst = false;
                if (assignPolicy != null && assignPolicy.Policy?.Version != null)
                {
                    policyVersions.Add(assignPolicy.Policy?.Version);
                }
            }

            foreach (var policyEntry in pm.PolicyEntries)
            {

                var settingEntry = pm.SettingEntries.FirstOrDefault(x => x.Key.ToLowerInvariant() == policyEntry.Key.ToLowerInvariant());
                if (settingEntry != null)
                {
                    // In the group path, BlackList and WhiteList keep the base value unchanged,
                    // and the policy value for them is ignored.
                    if (settingEntry.Key == "BlackList" || settingEntry.Key == "WhiteList")
                    {
                        // The test uses the base key's spelling, so it also catches a policy key
                        // such as "blacklist". Since the base entry is not removed, its value
                        // stays in SettingEntries.
                        continue;
                    }

                    pm.SettingEntries.Remove(settingEntry);
                    switch (settingEntry.Key)
                    {
                        case "ExcludedExtensions":
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, settingEntry.Value + "|" + policyEntry.Value));
                            break;
                        case "MaxFileSizeForScanning":
                            var returnMaxFilseSizeForScanningValue = settingEntry.Value == "0" || policyEntry.Value == "0" ? "0" : Convert.ToInt32(settingEntry.Value) < Convert.ToInt32(policyEntry.Value) ? policyEntry.Value : settingEntry.Value;
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, returnMaxFilseSizeForScanningValue));
                            break;
                        case "EnableDeviceControl":
                            var valuesList = new List<string>();
                            var trustedUsbList = await context.UsbEntries.ToListAsync();
                            var usbBlacklistEntries = await context.UsbBlacklistEntries.ToListAsync();
                            valuesList.Add(settingEntry.Value);
                            valuesList.Add(policyEntry.Value);
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, AgentHelper.GenerateDeviceControl(context, trustedUsbList, usbBlacklistEntries, valuesList)));
                            break;
                        default:
                            pm.SettingEntries.Add(new SettingEntry(settingEntry.Key, policyEntry.Value));
                            break;
                    }
                }
                else if (policyEntry.Key == "LogServers")
                {
                    // Same log server resolution as in the device path: "1" means the listed ids,
                    // "2" means all servers.
                    var logServers = context.ValvarelServers.Where(x => x.Type == ValvarelServerType.LogServer).ToList();
                    var option = pm.PolicyEntries.FirstOrDefault(x => x.Key == "LogServerSelection");
                    if (option != null)
                    {
                        var hostsList = new List<string>();
                        if (option.Value == "1")
                        {
                            pm.SettingEntries.Add(new SettingEntry("IsSendToAllServers", "false"));
                            foreach (var server in logServers)
                            {
                                var idList = policyEntry.Value.Split(',').ToList();
                                if (idList.Contains(server.Id.ToString()))
                                {
                                    hostsList.Add(server.Host.ToString());
                                }
                            }
                            pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, string.Join("|", hostsList)));
                        }
                        else if (option.Value == "2")
                        {
                            pm.SettingEntries.Add(new SettingEntry("IsSendToAllServers", "true"));
                            hostsList = logServers.Select(x => x.Host).ToList();
                        }
                        // As in the device path, this runs for every selection value, so an
                        // unknown selection adds LogServers as an empty string.
                        pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, string.Join("|", hostsList)));
                    }
                }
                else if (policyEntry.Key != "LogServerSelection")
                {
                    pm.SettingEntries.Add(new SettingEntry(policyEntry.Key, policyEntry.Value));
                }
            }

            var settings = new SettingAgentDto(pm.SettingEntries);
            var licensedUser = await RemoteLicensedUserHelper.GetRemoteLicensedUser(context, agent.Device);
            if (licensedUser != null)
            {
                if (licensedUser.ExpireTime.HasValue)
                {
                    var dt = licensedUser.ExpireTime.Value;
                    var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    long diff = Convert.ToInt64((dt - start).TotalSeconds);
                    settings.LicenseExpireTimeLong = diff;
                    settings.LicenseExpireTime = licensedUser.ExpireTime.ToString();
                }
                settings.LicenseKey = licensedUser.LicenseKey;
                settings.LicenseCloudScanType = (int)licensedUser.CloudScanType;
                settings.CloudScanFileMB = licensedUser.CloudScanFileMB;
                settings.CloudScanHashMB = licensedUser.CloudScanHashMB;
            }

            if (!String.IsNullOrEmpty(settings.UpdateServers))
            {
                settings.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settings.UpdateServers,false);
            }

            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () => { await new ValvarelUpdater().CheckUpdateForAgent(agent.Id); }, true);
            }
            settings.RedisLastVersion = RedisHelper.GetThreatsLastVersion();
            settings.PolicyVersion = policyVersions;
            return settings;
        }
        else
        {
            // With no policies, the base settings go out unchanged apart from license, update and
            // threat data, and PolicyVersion is an empty list.
            var settings = new SettingAgentDto(pm.SettingEntries);
            // A licensed user still overrides the license fields here, just as on the policy
            // paths.
            var licensedUser = await RemoteLicensedUserHelper.GetRemoteLicensedUser(context, agent.Device);
            if (licensedUser != null)
            {
                if (licensedUser.ExpireTime.HasValue)
                {
                    var dt = licensedUser.ExpireTime.Value;
                    var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    long diff = Convert.ToInt64((dt - start).TotalSeconds);
                    settings.LicenseExpireTimeLong = diff;
                    settings.LicenseExpireTime = licensedUser.ExpireTime.ToString();
                }
                settings.LicenseKey = licensedUser.LicenseKey;
                settings.LicenseCloudScanType = (int)licensedUser.CloudScanType;
                settings.CloudScanFileMB = licensedUser.CloudScanFileMB;
                settings.CloudScanHashMB = licensedUser.CloudScanHashMB;
            }

            if (!String.IsNullOrEmpty(settings.UpdateServers))
            {
                // Update servers in the base settings still go through the desktop form of the
                // generator when they are non-empty.
                settings.UpdateServers = UpdateServerJsonGenerator.JsonGenerator(context, settings.UpdateServers,false);
            }

            var dynamicLocalUpdate = await context.Settings.FirstOrDefaultAsync(x => x.Key == "DoesHaveLocalUpdate");
            if (dynamicLocalUpdate != null && Boolean.TryParse(dynamicLocalUpdate.Value, out var isValid) && isValid)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () => { await new ValvarelUpdater().CheckUpdateForAgent(agent.Id); }, true);
            }
            settings.RedisLastVersion = RedisHelper.GetThreatsLastVersion();
            settings.PolicyVersion = policyVersions;
            return settings;
        }
    }
}
