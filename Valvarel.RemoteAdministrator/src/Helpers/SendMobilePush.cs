/*
 * Sends push notifications to mobile devices through one shared PushNotificationManager. Android
 * devices are sent as Android and any other platform as iOS. Init must supply an AutoMapper mapper
 * before PushScheduled or PushTask project queued subtasks; PushTask returns early without one,
 * but PushScheduled does not check. PushPolicies sends one push per non-null policy entry.
 * PushScheduled and PushTask each carry at most the oldest queued subtask of their kind, and
 * PushInstantChanges sends the same setting to every listed device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Net;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class SendMobilePush
    {
        /// <summary>
        /// Set only by Init and null until then.
        /// </summary>
        private static IMapper _mapper;
        private static readonly PushNotificationManager _pushNotificationManager = new PushNotificationManager();

        public static void Init(IMapper mapper)
        {
            _mapper = mapper;
        }

        public static void PushPolicies(ValvarelOperatingSystem operatingSystem, string deviceToken, object arguments)
        {
            // The cast throws if arguments is not a JObject.
            var jObject = (JObject)arguments;
            var myInstance = jObject.ToObject<Dictionary<string, object>>();
            // Each entry goes out as its own push, so a policy object with three non-null keys
            // sends three pushes; null values are skipped.
            foreach (var keyValuePair in myInstance)
            {
                // The update-servers key is matched by the DTO property name with its first letter
                // lowered. Its value is parsed as a PropertyEntryDto, and its Value is rewritten
                // by UpdateServerJsonGenerator before sending.
                if (keyValuePair.Key == nameof(SettingAgentMobileDto.UpdateServers).FirstCharToLower() && keyValuePair.Value != null)
                {
                    var propertyEntryDto = JsonConvert.DeserializeObject<PropertyEntryDto>(keyValuePair.Value.ToString());
                    propertyEntryDto.Value = UpdateServerJsonGenerator.JsonGenerator(propertyEntryDto.Value, true);
                    var newValue = new KeyValuePair<string, object>(keyValuePair.Key, propertyEntryDto);
                    _pushNotificationManager.SendCustomPush(operatingSystem, deviceToken, AgentTaskType.Policies, newValue);
                }
                else if (keyValuePair.Value != null)
                {
                    _pushNotificationManager.SendCustomPush(operatingSystem, deviceToken, AgentTaskType.Policies, keyValuePair);
                }
            }
        }

        public static void PushScheduled(Agent agent, HttpRequest request = null)
        {
            if (agent == null)
            {
                return;
            }
            // Uses the agent's own Subtasks and keeps only scheduled ones; AsQueryable lets
            // ProjectTo map them, and Take(1) keeps the oldest by QueuedTime.
            var nextTaskQuery = agent.Subtasks.Where(t => t.State == AgentTaskState.Queued)
                .OrderBy(t => t.QueuedTime)
                .Where(x => x.IsScheduledTask).AsQueryable();
            nextTaskQuery = nextTaskQuery.Take(1);
            var dispatcherResult = nextTaskQuery.ProjectTo<AgentQueuedSubtaskDto>(_mapper.ConfigurationProvider).ToArray();
            var result = new { Subtasks = dispatcherResult };
            // The push is sent even when no scheduled subtask is queued, with an empty Subtasks
            // array.
            _pushNotificationManager.SendCustomPush(agent.Device.PlatformType == DevicePlatform.Android ? ValvarelOperatingSystem.Android : ValvarelOperatingSystem.iOS,
                agent.Device.DeviceToken, AgentTaskType.Agent, result);
        }

        public static void PushTask(ValvarelDbContext dbContext, Agent agent, HttpRequest request = null)
        {
            if (agent == null || _mapper == null)
            {
                return;
            }

            // Unlike PushScheduled, this queries the database by agent id and takes only
            // non-scheduled subtasks.
            var nextTaskQuery = dbContext.AgentSubtasks.Where(t => t.AgentId == agent.Id && t.State == AgentTaskState.Queued)
                .OrderBy(t => t.QueuedTime).Where(x => !x.IsScheduledTask).AsQueryable();
            nextTaskQuery = nextTaskQuery.Take(1);
            var agentQueuedSubtaskDtos = nextTaskQuery.ProjectTo<AgentQueuedSubtaskDto>(_mapper.ConfigurationProvider).ToArray();
            var dispatcherResult = new { Subtasks = agentQueuedSubtaskDtos };
            var nextSubtaskToReturn = agentQueuedSubtaskDtos.FirstOrDefault();
            if (nextSubtaskToReturn == null)
            {
                return;
            }
            // Nothing is pushed when the oldest queued task is of type Agent, or when none is
            // queued at all.
            if (nextSubtaskToReturn.Type != AgentTaskType.Agent)
            {
                _pushNotificationManager.SendCustomPush(agent.Device.PlatformType == DevicePlatform.Android ? ValvarelOperatingSystem.Android : ValvarelOperatingSystem.iOS,
                    agent.Device.DeviceToken, nextSubtaskToReturn.Type, dispatcherResult);
            }
        }

        public static void PushInstantChanges(SettingEntryDto settingEntryDto, List<Device> devices)
        {
            foreach (var device in devices)
            {
                // Every device gets the same DTO under type Agent; an empty list sends nothing.
                _pushNotificationManager.SendCustomPush(device.PlatformType == DevicePlatform.Android ? ValvarelOperatingSystem.Android : ValvarelOperatingSystem.iOS,
                    device.DeviceToken, AgentTaskType.Agent, settingEntryDto);
            }
        }
    }
}
