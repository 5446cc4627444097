/*
 * Derives display values from agent data: a device status from its agents, an integer from the
 * last dot-separated part of a version string, and a 0–100 risk score for one agent whose weights
 * depend on that parsed version. The methods are static and share no state.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class DevicesModelHelper
    {
        #region Methods

        /// <summary>
        /// Checks run in priority order, so a pending removal outranks a needed update.
        /// </summary>
        public static DeviceStatus GetStatus(ICollection<Agent> agents)
        {
            if (!agents.Any())
            {
                return DeviceStatus.NotInstalled;
            }

            if (agents.Any(x => x.State == AgentState.RemovePlanned))
            {
                return DeviceStatus.RemovedPlanned;
            }

            if (agents.Any(x => x.State == AgentState.UpdateNeeded))
            {
                return DeviceStatus.UpdateNeeded;
            }

            // If no non-Agent agent exists, All on the empty set is true, which gives Unprotected.
            if (agents.Where(x => x.Type != AgentType.Agent).All(x => x.State != AgentState.Running))
            {
                return DeviceStatus.Unprotected;
            }

            return DeviceStatus.Protected;
        }

        /// <summary>
        /// For example, "1.2.345" gives 345; a null agent, a null version or a non-numeric last
        /// part gives 0.
        /// </summary>
        public static int GetAgentVersion(Agent agent)
        {
            int agentVersion = 0;

            if (agent != null && agent.AntivirusEngineVersion != null)
            {
                var splitted = agent.AntivirusEngineVersion.Split(".");
                int.TryParse(splitted[^1], out agentVersion);
            }

            return agentVersion;
        }

        public static int GetDeviceRiskValue(Agent agent)
        {
            Device device = agent?.Device;

            // Missing agents, Agent-type agents and agents that are neither running nor awaiting
            // an update get the top score.
            if (agent == null || agent.Type == AgentType.Agent || (agent.State != AgentState.Running && agent.State != AgentState.UpdateNeeded))
            {
                return 100; //Bomberem risk siyahıda olsun bunlar
            }

            int risk = 0; //0 ən aşağı risk. 100 isə ən yuxarı risk səviyyəsidir

            bool isAndroid = agent.Type == Models.AgentType.AndroidAntivirus;
            bool isKiosk = (agent.Type == Models.AgentType.Kiosk);
            bool isLinux = device.PlatformType == DevicePlatform.Linux;

            bool isNewModuleEnabled = false;

            if (agent != null)
            {
                // At or above this threshold the newer weights apply, which add the firewall and
                // real-time checks.
                isNewModuleEnabled = GetAgentVersion(agent) >= GeneralVariables.MinAppVersionForFirewallActive;
            }


            // Mobile and kiosk agents score only a pending update, so their risk is 0 or 20.
            if (isAndroid || isKiosk) //Mobil və kiosk ücündür
            {
                if (agent.State == AgentState.UpdateNeeded)
                {
                    risk += 20;
                }
            }
            else
            {
                // Example: a non-Linux agent below the threshold, with web and mail protection off
                // and an update pending, scores 35+35+20 = 90, plus 5 with Windows updates. The
                // newer weights sum to at most 20+15+20+25+15+5 = 100.
                if (!agent.IsWebProtectionEnabled)  //Veb qorunma
                {
                    risk += isNewModuleEnabled ? 20 : 35;
                }

                if (!agent.IsPersonalFirewallActive && isNewModuleEnabled) //Şəxsi firewall
                {
                    risk += 15;
                }

                if (!agent.IsEmailProtectionEnabled && !isLinux) //Mail qorunma
                {
                    risk += isNewModuleEnabled ? 20 : 35;
                }

                if (!agent.IsRealtimeProtectionEnabled && isNewModuleEnabled)//Real-time protection
                {
                    risk += 25;
                }

                if (agent.State == AgentState.UpdateNeeded)
                {
                    risk += isNewModuleEnabled ? 15 : 20;
                }

                if (device.WindowsUpdates.Count() > 0) //Windows update
                {
                    risk += 5;
                }
            }


            return risk;
        }


        /// <summary>
        /// Uses the same parsing as GetAgentVersion on a raw string, and a null or empty string
        /// yields 0.
        /// </summary>
        public static int GetVersion(string appVersion)
        {
            int agentVersion = 0;

            if (!String.IsNullOrEmpty(appVersion))
            {
                var splitted = appVersion.Split(".");
                int.TryParse(splitted[^1], out agentVersion);
            }

            return agentVersion;
        }

        #endregion
    }
}
