/*
 * Registers an agent. It builds an Agent from the request with a fresh id, reuses a stored device
 * that matches the customer and client ids, and resolves a default group, creating one from a
 * template if none exists. When the "remoteLicenses" setting is on, it checks the caller's remote
 * licence. For non-public groups it may send alerts to the group's customer user. It then picks
 * the user group with the fewest devices, saves the agent, reuses or inserts a device record, and,
 * if that user has invite alerts on, emails them and queues a push notification.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.AgentService.Models.Mappers;
using Microsoft.Extensions.Configuration;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Valvarel.RemoteAdministrator.SharedService;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    public partial class AgentsController : Controller
    {

        /// <summary>
        /// Register an agent on server
        /// </summary>
        public async Task<IActionResult> Register([FromBody] RegisterRequest value)
        {
            // A missing request body returns 400 before any repository call is made.
            if (value == null)
            {
                return BadRequest();
            }

            // Every failure below is caught by the outer handler and turned into a bare 400. This
            // includes the ArgumentNullException for a missing device.
            try
            {
                Agent agent = value.FromSimpleDataContract();
                // The id comes from the server, not the request, so every registration creates a
                // new agent even for a device that is already known.
                agent.Id = Guid.NewGuid();
                Device agentDevice = agent.CurrentDevice;
                if (agentDevice is null)
                    throw new ArgumentNullException(nameof(agent.CurrentDevice));

                // A missing customer or client id is looked up with the type's default value
                // instead.
                Device existingAgentDevice = await _repositoryProvider.Device.GetByCustomerIdAndClientId(
                                agentDevice.CustomerId.GetValueOrDefault(),
                                agentDevice.ClientId.GetValueOrDefault());
                // When a stored device is found, both the navigation and the foreign key point to
                // it, and the device insert further down is skipped.
                if (existingAgentDevice != null)
                {
                    agent.CurrentDevice = existingAgentDevice;
                    agent.CurrentDeviceId = existingAgentDevice.Id;
                }

                // The "DefaultGroup" setting holds a group id as text. Without that setting, the
                // most recently modified group is used instead.
                SysConfig sysConfig = await _repositoryProvider.SysConfig.GetByName("DefaultGroup");

                Group gr;
                try
                {

                    if (sysConfig != null)
                    {
                        // new Guid throws if the setting text is not a GUID, and the catch below
                        // then falls back to the most recently modified group. A valid id that
                        // GetById cannot find leaves gr null, so a new group is created below.
                        gr = await _repositoryProvider.Group.GetById(new Guid(sysConfig.Value));
                    }
                    else
                    {
                        gr = await _repositoryProvider.Group.GetAll()
                                .OrderByDescending(g => g.ModifiedAt).FirstOrDefaultAsync();
                    }

                }
                catch(Exception exception)
                {
                    // This is the same fallback as when the setting is absent. An exception thrown
                    // here reaches the outer handler and gives 400.
                    gr = await _repositoryProvider.Group.GetAll().OrderByDescending(g => g.ModifiedAt).FirstOrDefaultAsync();
                }

                // A group is created only when none was resolved. The template is cloned by app
                // type and given a new id, so the template's own id is never reused.
                if (gr is null)
                {
                    // Only the Host app type gets the hoster template; every other app type gets
                    // the partner template.
                    if (agent.AppType == AppConstants.Host)
                    {
                        Group group = (Group)DefaultGroups.HosterGroup.Clone();
                        group.Id = Guid.NewGuid();
                        await _repositoryProvider.Group.Add(group);
                        gr = group;
                    }
                    else
                    {
                        Group group = (Group)DefaultGroups.PartnerGroup.Clone();
                        group.Id = Guid.NewGuid();
                        await _repositoryProvider.Group.Add(group);
                        gr = group;
                    }
                }

                // The licence check runs only when the setting exists and its BoolValue is true. A
                // missing or false setting skips it.
                SysConfig isRemoteLicensesEnabled = await _repositoryProvider.SysConfig.GetByName("remoteLicenses");
                if (isRemoteLicensesEnabled?.BoolValue == true)
                {
                    if (value.UserAccessKey is null)
                    {
                        return StatusCode(403, "You need REMOTE license for this host");
                    }
                    else
                    {
                        SharedServiceProxy sharedServiceProxy = new SharedServiceProxy();
                        try
                        {
                            // A parse error in UserAccessKey, or any failure from the proxy or the
                            // count query, is caught below and returns 403.
                            RemoteLicensedUserDto remoteLicensedUser = await sharedServiceProxy.GetRemoteLicensedUserAsync(Guid.Parse(value.UserAccessKey));
                            int remoteLicenseCount = await _repositoryProvider.Agent.GetRemoteAgentCountByAdminGroups(remoteLicensedUser.AdministratorsGroupNames, 0);
                            // The count excludes the new agent. For example, with LicenseNumber 5
                            // the limit is 4, so a count of 4 passes and a count of 5 returns 403.
                            if (isRemoteLicensesEnabled is null || !remoteLicensedUser.IsRemoteLicensed || 
                                remoteLicenseCount > (remoteLicensedUser.LicenseNumber - 1))
                                return StatusCode(403, "You need REMOTE license for this host");
                        }
                        catch (Exception e)
                        {
                            return StatusCode(403, "You need REMOTE license for this host");
                        }
                        
                        
                    }

                }

                // The agent's group is the resolved default group. The device's group is set
                // separately, and only when a group named after the device's GroupName exists.
                agent.GroupId = gr.Id;
                var agentDevicesGroup = await _repositoryProvider.Group.GetByName(agentDevice.GroupName);
                if (agentDevicesGroup != null)
                {
                    agent.CurrentDevice.GroupName = agentDevicesGroup.Name;
                    agent.CurrentDevice.GroupId = agentDevicesGroup.Id;
                }

                // Alerts apply only to non-public groups. They go to the user tied to the group's
                // CustomerID, using that user's partner and alert settings.
                if (gr.PublicGroup == false)
                {
                    User userhostUser = await _repositoryProvider.User.GetByCustomerId(gr.CustomerID);

                    SettingsForPartnerUser smtpSettings = await _repositoryProvider.SettingsForPartnerUser.GetByUserId(userhostUser.ID);

                    var devicesGroupsId = await _repositoryProvider.Group.GetAll().Where(x => agentDevice.AccessGroups.Contains(x.Name)).Select(x => x.Id).ToListAsync();

                    Setting userSettings = await _repositoryProvider.Setting.GetByUserId(userhostUser.ID);

                    // Without partner SMTP settings, all five alert flags are switched off and
                    // saved, so the check below sends nothing for this user.
                    if(smtpSettings == null)
                    {
                        userSettings.EmailAlert = false;
                        userSettings.InputAlert = false;
                        userSettings.WindowChangeAlert = false;
                        userSettings.ClipboardAlert = false;
                        userSettings.FileTransferAlert = false;
                        _ = _repositoryProvider.Setting.Update(userSettings);
                    }

                    // One true alert flag is enough for SendAgentAlerts to be called for the new
                    // agent.
                    if (userSettings.EmailAlert == true || userSettings.InputAlert == true || userSettings.WindowChangeAlert == true ||
                        userSettings.ClipboardAlert == true || userSettings.FileTransferAlert == true)
                    {
                        await _usersService.SendAgentAlerts(userSettings, agent);
                    }
                }

                // The nullable id of the user group with the fewest devices is stored on the agent
                // and reused later for the invite alert.
                var assignedUserGroup = await _repositoryProvider.UserGroup.GetUserWithMinDevices();

                agent.AssignedUserGroupId = assignedUserGroup;

                // The agent is saved before any device record is written. The first activity entry
                // therefore uses CurrentDeviceId as it stands at this point.
                var addedAgent = await _repositoryProvider.Agent.Add(agent);
                await _repositoryProvider.Activity.LogAgentRegistered(agent, agent.CurrentDeviceId, false);
                // For a device not found by customer and client id, a duplicate found by
                // GetDuplicate is reused and the agent is repointed to it. Otherwise the device
                // from the request is inserted. Both branches log a second registration entry with
                // the request device's id.
                if (existingAgentDevice == null)
                {

                    var duplicate = await _repositoryProvider.Device.GetDuplicate(agentDevice);
                    if (duplicate != null)
                    {
                        _repositoryProvider.Device.Update(duplicate);
                        agent.CurrentDevice = duplicate;
                        agent.CurrentDeviceId = duplicate.Id;
                        _repositoryProvider.Agent.Update(agent);
                        await _repositoryProvider.Activity.LogAgentRegistered(agent, agentDevice.Id, false);
                    }
                    else
                    {
                        EntityEntry<Device> addedDevice = await _repositoryProvider.Device.Add(agentDevice);
                        await _repositoryProvider.Activity.LogAgentRegistered(agent, agentDevice.Id, false);
                    }
                }

                // Errors in the invite step go only to debug output, so registration still returns
                // 200.
                try
                {
                    if (assignedUserGroup != null)
                    {
                        User user = await _repositoryProvider.UserGroup.GetUserByUserGroupId((Guid)assignedUserGroup);
                        Setting userSettings = await _repositoryProvider.Setting.GetByUserId(user.ID);
                        if (userSettings.InviteAlert == true)
                        {
                            // The DTO is filled from the saved agent entity, with a fixed support
                            // access timeout of 300.
                            AgentConnectionStartDto agentConnectionStart = new AgentConnectionStartDto();
                            agentConnectionStart.ManagedMachine = new ManagedMachineDto()
                            {
                                SessionID = addedAgent.Entity.Id.ToString(),
                                Name = addedAgent.Entity.MachineName,
                                ConnectionID = addedAgent.Entity.ConnectionID
                            };
                            agentConnectionStart.DeviceType = addedAgent.Entity.DeviceType;
                            agentConnectionStart.AppType = addedAgent.Entity.AppType;
                            agentConnectionStart.SupportAccessTimeout = 300;
                            agentConnectionStart.AgentGroupId = addedAgent.Entity.GroupId;

                            // The same DTO is rendered as the email body here and serialised as
                            // the notification payload below.
                            string body = agentConnectionStart.AgentDeviceAlert();
                            await _emailSenderService.SendEmailAsync(user.Email, "New incoming", body);



                            // A notification is queued only when the user has a registered device,
                            // and it is addressed to that device's token.
                            if (user.Device is not null)
                            {
                                Notification notification = new Notification();
                                notification.DeviceId = user.Device.Id;

                                notification.Body = $"Incoming Remote Control request to {addedAgent.Entity.MachineName}";

                                // Android maps to FCM and iOS maps to APNS; any other device type
                                // leaves the platform null.
                                notification.Platform = user.Device.DeviceType switch { DeviceTypes.Android => NotificationPlatforms.FCM, DeviceTypes.Ios => NotificationPlatforms.APNS, _ => null};

                                notification.Payload = agentConnectionStart.ToJson();
                                notification.RecepientToken = user.Device.Token;

                                await _repositoryProvider.Notification.Add(notification);
                            }
                            
                        }

                    }
                }
                catch (Exception exception)
                {
                    Debug.WriteLine(exception);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                return BadRequest();
            }

            // 200 with an empty body is returned once the main flow finishes, whether or not the
            // invite step succeeded.
            return Ok();

        }

    }
}
