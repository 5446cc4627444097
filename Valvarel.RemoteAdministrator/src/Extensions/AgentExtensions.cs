/*
 * Summarizes a device's Agent records into single values: versions, an agent type, a set of risk
 * flags and a numeric risk score. Most helpers pick the record with the latest CreationTime.
 * Several of them look first at records whose Type is not AgentType.Agent, and some fall back to
 * all records. GetDeviceRiskStatus and GetDeviceRiskValue both treat a collection with no
 * non-Agent record as unprotected. Both also compare DevicesModelHelper.GetAgentVersion against
 * GeneralVariables.MinAppVersionForFirewallActive.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class AgentExtensions
{
    /// <summary>
    /// Returns the engine version of the newest record of any type, or null for an empty
    /// collection. Records with equal CreationTime keep their collection order, because
    /// OrderByDescending is stable.
    /// </summary>
    public static string GetEngineVersion(this ICollection<Agent> agents)
    {
        return agents
            .OrderByDescending(x => x.CreationTime)
            .FirstOrDefault()
            ?.AntivirusEngineVersion;
    }

    /// <summary>
    /// Uses the same newest-record choice as GetEngineVersion, but an empty collection yields "0"
    /// instead of null.
    /// </summary>
    public static string GetDatabaseVersion(this ICollection<Agent> agents)
    {
        var agent = agents
            .OrderByDescending(x => x.CreationTime)
            .FirstOrDefault();

        if (agent == null)
        {
            return "0";
        }

        return agent.AntivirusDatabaseVersion;
    }

    /// <summary>
    /// An empty collection passes the All check and reports AgentType.Agent. Otherwise the newest
    /// non-Agent record decides, whatever the creation times of the Agent records.
    /// </summary>
    public static AgentType GetAgentType(this ICollection<Agent> agents)
    {
        if (agents.All(x => x.Type == AgentType.Agent))
        {
            return AgentType.Agent;
        }

        var agent = agents
            .Where(x => x.Type != AgentType.Agent)
            .OrderByDescending(x => x.CreationTime)
            .FirstOrDefault();

        if (agent == null)
        {
            return AgentType.Undefined;
        }

        return agent.Type;
    }

    /// <summary>
    /// Looks only at non-Agent records, so a device with just Agent records gets an empty string.
    /// </summary>
    public static string GetSecurityAppVersion(this ICollection<Agent> agents)
    {
        var agent = agents
            .Where(x => x.Type != AgentType.Agent)
            .OrderByDescending(x => x.CreationTime)
            .FirstOrDefault();

        if (agent == null)
        {
            return "";
        }

        return agent.AntivirusEngineVersion;
    }

    /// <summary>
    /// Prefers the newest non-Agent record and falls back to the newest record overall, so only an
    /// empty collection gives an empty string.
    /// </summary>
    public static string GetAgentAppVersion(this ICollection<Agent> agents)
    {
        Agent agent = null;
        if (agents.Any(x => x.Type != AgentType.Agent))
        {
            agent = agents
                .Where(x => x.Type != AgentType.Agent)
                .OrderByDescending(x => x.CreationTime)
                .FirstOrDefault();
        }
        else
        {
            agent = agents
                .OrderByDescending(x => x.CreationTime)
                .FirstOrDefault();
        }

        if (agent == null)
        {
            return "";
        }

        return agent.AntivirusEngineVersion;
    }

    public static string GetAgentDatabaseVersion(this ICollection<Agent> agents)
    {
        // Ordering before filtering picks the same record as filtering first: the newest non-Agent
        // one.
        var agent = agents
            .OrderByDescending(x => x.CreationTime)
            .Where(x => x.Type != AgentType.Agent)
            .FirstOrDefault();

        if (agent == null)
        {
            agent = agents
                .OrderByDescending(x => x.CreationTime)
                .FirstOrDefault();

            if (agent == null)
            {
                return "";
            }

        }

        return agent.AntivirusDatabaseVersion;
    }

    public static DeviceRiskStatus GetDeviceRiskStatus(this ICollection<Agent> agents, Device device)
    {
        // Every flag starts set and each passed check clears one, so a flag left set marks a
        // problem.
        DeviceRiskStatus deviceRiskStatus = DeviceRiskStatus.IsHaveNotAgent
            | DeviceRiskStatus.IsDeviceProtectionActive
            | DeviceRiskStatus.IsInternetProtectionActive
            | DeviceRiskStatus.IsEmailProtectionActive
            | DeviceRiskStatus.IsDatabaseUpToDate
            | DeviceRiskStatus.IsHaveWindowsUpdate
            | DeviceRiskStatus.IsPersonalFirewallActive
            | DeviceRiskStatus.IsRealtimeProtectionActive;

        // A null, empty or agent-only collection reports only IsHaveNotAgent, dropping
        // every other flag.
        if (agents == null || agents.All(x => x.Type == AgentType.Agent))
        {
            return DeviceRiskStatus.IsHaveNotAgent;
        }

        // At least one non-Agent record exists at this point, so the no-agent flag is cleared.
        deviceRiskStatus &= ~DeviceRiskStatus.IsHaveNotAgent;
        // Takes the first matching record in collection order, not the newest, to read the
        // version.
        var agent = agents.FirstOrDefault(x => x.Type != AgentType.Agent && !String.IsNullOrEmpty(x.AntivirusEngineVersion));

        if (agent != null)
        {
            int agentVersion = DevicesModelHelper.GetAgentVersion(agent);
            // An engine below the threshold has its firewall flag cleared here, so the later
            // firewall check cannot set it back.
            if (agentVersion < GeneralVariables.MinAppVersionForFirewallActive)
            {
                deviceRiskStatus &= ~DeviceRiskStatus.IsPersonalFirewallActive;
            }
        }

        bool isAndroidAntivirus = agents.Any(x => x.Type == AgentType.AndroidAntivirus);

        bool isKiosk = agents.Any(x => x.Type == AgentType.Kiosk);

        bool isIOSMDM = (device.PlatformType == DevicePlatform.Ios);
        // The protection checks run only when every non-Agent record is Running or UpdateNeeded.
        // Otherwise IsDeviceProtectionActive is the only protection flag left set.
        if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.State == AgentState.Running || x.State == AgentState.UpdateNeeded))
        {
            deviceRiskStatus &= ~DeviceRiskStatus.IsDeviceProtectionActive;


            // An Android antivirus or kiosk record clears each of the next flags regardless of
            // per-record settings. Email is also cleared on iOS.
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.IsWebProtectionEnabled) || isAndroidAntivirus || isKiosk)
            {
                deviceRiskStatus &= ~DeviceRiskStatus.IsInternetProtectionActive;
            }


            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.IsPersonalFirewallActive) || isAndroidAntivirus || isKiosk)
            {
                deviceRiskStatus &= ~DeviceRiskStatus.IsPersonalFirewallActive;
            }


            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.IsEmailProtectionEnabled) || isAndroidAntivirus || isKiosk || isIOSMDM)
            {
                deviceRiskStatus &= ~DeviceRiskStatus.IsEmailProtectionActive;
            }


            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.IsRealtimeProtectionEnabled) || isAndroidAntivirus || isKiosk)
            {
                deviceRiskStatus &= ~DeviceRiskStatus.IsRealtimeProtectionActive;
            }
        }
        else
        {
            deviceRiskStatus &= ~DeviceRiskStatus.IsInternetProtectionActive;
            deviceRiskStatus &= ~DeviceRiskStatus.IsPersonalFirewallActive;
            deviceRiskStatus &= ~DeviceRiskStatus.IsEmailProtectionActive;
            deviceRiskStatus &= ~DeviceRiskStatus.IsRealtimeProtectionActive;
        }

        // This check runs in either state. Any non-Agent record needing an antivirus update, or in
        // UpdateNeeded, keeps IsDatabaseUpToDate set.
        if (agents.Where(x => x.Type != AgentType.Agent).All(x => !x.IsAntivirusNeedToUpdate && x.State != AgentState.UpdateNeeded))
        {
            deviceRiskStatus &= ~DeviceRiskStatus.IsDatabaseUpToDate;
        }

        // The lambda ignores its element, so this clears the flag when the device lists no Windows
        // updates, or when the device is Android antivirus or kiosk.
        if (device.WindowsUpdates.Count() == 0 || agents.Any(x => isAndroidAntivirus || isKiosk ))
        {
            deviceRiskStatus &= ~DeviceRiskStatus.IsHaveWindowsUpdate;
        }

        return deviceRiskStatus;
    }

    public static int GetDeviceRiskValue(this ICollection<Agent> agents, Device device)
    {
        // Uses the same gate as GetDeviceRiskStatus plus the running-state check, so one stopped
        // non-Agent record scores 100 at once.
        if (agents == null ||
            agents.All(x => x.Type == AgentType.Agent) ||
            !agents.Where(x => x.Type != AgentType.Agent).All(x => x.State == AgentState.Running || x.State == AgentState.UpdateNeeded))
        {
            return 100;
        }

        int val = 0;

        var agent = agents.FirstOrDefault(x => x.Type != AgentType.Agent && !String.IsNullOrEmpty(x.AntivirusEngineVersion));
        bool isAndroidAntivirus = agents.Any(x => x.Type == AgentType.AndroidAntivirus);

        bool isKiosk = agents.Any(x => x.Type == AgentType.Kiosk);

        bool isMobileDevice = device.PlatformType == DevicePlatform.Ios;

        bool isAgentVersionOk = false;

        if (agent != null)
        {
            int agentVersion = DevicesModelHelper.GetAgentVersion(agent);
            // An agent exactly at the threshold counts as new, matching GetDeviceRiskStatus.
            isAgentVersionOk = agentVersion >= GeneralVariables.MinAppVersionForFirewallActive;
        }
        // Android antivirus and kiosk devices are scored only on pending updates, giving 20 or 0.
        if (isAndroidAntivirus || isKiosk)
        {
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.State == AgentState.UpdateNeeded))
            {
                val += 20;
            }
        }
        else
        {
            // Each check needs every non-Agent record to have the protection off. An older engine
            // scores 35 each for web and email and nothing for firewall or real-time, so it tops
            // out at 35+35+20+5 = 95. A newer engine can reach 20+15+20+25+15+5 = 100.
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => !x.IsWebProtectionEnabled))
            {
                val += isAgentVersionOk ? 20 : 35;
            }
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => !x.IsPersonalFirewallActive) && isAgentVersionOk)
            {
                val += 15;
            }
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => !x.IsEmailProtectionEnabled) && !isMobileDevice)
            {
                val += isAgentVersionOk ? 20 : 35;
            }
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => !x.IsRealtimeProtectionEnabled) && isAgentVersionOk)
            {
                val += 25;
            }
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.State == AgentState.UpdateNeeded))
            {
                val += isAgentVersionOk ? 15 : 20;
            }
            // Adds 5 in the same case where GetDeviceRiskStatus keeps IsHaveWindowsUpdate set.
            if (device.WindowsUpdates.Count() > 0)
            {
                val += 5;
            }
        }
        return val;
    }
}
