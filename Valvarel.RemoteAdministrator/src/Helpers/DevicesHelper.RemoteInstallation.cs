/*
 * Schedules remote installation of an agent on a set of selected devices, splitting them between
 * direct installation and installation through a distribution point. InstallSoftware looks up each
 * device and its group, asks CheckIfParentConnectedToServer for the server to use, and sorts the
 * device into one of two lists. The direct list runs under a newly saved server task; the
 * distribution point list runs under the requesting user's id. Both batches start five seconds
 * after scheduling.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public partial class DevicesHelper
    {
        public static async Task<bool> InstallSoftware(ValvarelDbContext _context, InstallSoftwareDto installSoftwareDto, User user = null)
        {
            // Without a user, messages default to "tr" and the user id is Guid.Empty.
            string lang = user == null ? "tr" : user.Culture;
            Guid userId = user == null ? Guid.Empty : user.Id;

            var lansaraInstallerDtos = new List<LansaRaInstallerDto>();
            var distPointInstallers = new List<LansaRaInstallerDto>();

            var valvarelHost = ValvarelWebHost.GetHostAndPort();
            var agentHost = ValvarelWebHost.GetAgentServiceHostAndPort();
            // True only if some update server's host differs from the web host, the agent service
            // host and the update URL.
            var checkUpdateServer = await _context.ValvarelServers.AnyAsync(x => x.Type == ValvarelServerType.UpdateServer && x.Host != valvarelHost && x.Host != agentHost && x.Host != ValvarelWebHost.GetUpdateUrl());

            var remoteInstallationGroupDtos = new List<RemoteInstallationGroupDto>();
            var excludedUpdateServerIds = new List<Guid>();

            foreach (var selectedDevice in installSoftwareDto.SelectedDevices)
            {
                var device = await _context.Devices.Include(x => x.Agents).FirstOrDefaultAsync(x => x.Id == selectedDevice);
                if (device == null)
                    continue;

                // Devices that already have an Agent-type agent are skipped when the request is
                // also for Agent.
                if (device.Agents.Any(x => x.Type == AgentType.Agent) && installSoftwareDto.AgentType == AgentType.Agent)
                    continue;

                var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == device.GroupId);
                if (group == null)
                    continue;

                if (checkUpdateServer)
                {
                    // This list is recomputed for every device and passed on through the LDAP
                    // lookup DTO.
                    excludedUpdateServerIds = await _context.ValvarelServers.Where(x => (x.Type == ValvarelServerType.UpdateServer && x.Host == valvarelHost) || x.Host == agentHost || x.Host == ValvarelWebHost.GetUpdateUrl()).Select(x => x.Id).ToListAsync();
                }

                var remoteInstallationLdapDto = new RemoteInstallationLdapDto
                {
                    CheckUpdateServer = checkUpdateServer,
                    RemoteInstallationGroupDtos = remoteInstallationGroupDtos,
                    ExcludedUpdateServerIds = excludedUpdateServerIds
                };

                // The group is resolved to a server, with an optional distribution point address;
                // a device with no server is skipped.
                var ldapServerDto = await CheckIfParentConnectedToServer(_context, group, remoteInstallationLdapDto);

                if (ldapServerDto == null || ldapServerDto.LdapServer == null)
                    continue;

                // The returned group list is carried into the next device's lookup, so it builds
                // up across the loop.
                remoteInstallationGroupDtos = ldapServerDto.RemoteInstallationGroupDtos;

                if (string.IsNullOrEmpty(ldapServerDto.DistPointAddress))
                {
                    lansaraInstallerDtos.Add(new LansaRaInstallerDto()
                    {
                        AgentType = installSoftwareDto.AgentType,
                        Language = installSoftwareDto.Language,
                        ValvarelServer = ldapServerDto.LdapServer,
                        Device = device
                    });
                }
                else
                {
                    distPointInstallers.Add(new LansaRaInstallerDto()
                    {
                        AgentType = installSoftwareDto.AgentType,
                        Language = installSoftwareDto.Language,
                        ValvarelServer = ldapServerDto.LdapServer,
                        Device = device,
                        DistPointAddress = ldapServerDto.DistPointAddress
                    });
                }

            }

            if (lansaraInstallerDtos.Count > 0)
            {
                // A server task is created only for direct installs. It is saved before
                // scheduling, and its Id is handed to the installer.
                var serverTask = ServerTaskHelper.CreateServerTask("Remote Installation", ServerTaskStatus.Started, ServerTaskType.Deployment);
                _context.ServerTasks.Add(serverTask);
                await _context.SaveChangesAsync();

                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), () =>
                {
                    LansaRaInstaller.BeginInstallation(lansaraInstallerDtos, serverTask.Id, lang);
                });

                // For example, two direct devices and no distribution point devices return true
                // here.
                if (distPointInstallers.Count == 0)
                    return true;
            }

            // Distribution point installs are scheduled whether or not direct installs were.
            if(distPointInstallers.Count > 0)
            {
                // The distribution point batch is tracked by userId, not by a server task id.
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), async () =>
                {
                    await LansaRaInstaller.BeginInstallationOverDistPoint(distPointInstallers, userId, lang);
                });

                return true;
            }

            // Reached only when every device was skipped, so nothing was scheduled.
            return false;
        }
        

        


    }
}
