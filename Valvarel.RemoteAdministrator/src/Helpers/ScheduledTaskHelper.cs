/*
 * Turns loosely typed key/value input from a form-style request or an API request into scheduled
 * task entities, and works out a task's current status. SetPropertiesAndDevices and its API twin
 * walk the top-level values. The name goes onto the task. Each entry of the nested "properties"
 * object goes through SetPropertyVal onto one ScheduledTaskProperty. Device and group id lists
 * replace the task's link rows in the EF Core context, and no SaveChanges call is made here. Two
 * smaller readers pull mail receiver fields and an LDAP user DTO from the same kind of dictionary,
 * and GetScheduledTaskStatus reads the first property row back against current UTC time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class ScheduledTaskHelper
    {
        /// <summary>
        /// Applies one named value to prop and ignores unknown keys. Most values go through
        /// ToString and are then parsed, so a string or a boxed number both work, but a null value
        /// throws for any key without a null guard. forApi changes only startDate, endDate and
        /// reportType. eventType, hour and day read prop.TimeType, so timeType must be applied
        /// before them or they see the old TimeType.
        /// </summary>
        internal static void SetPropertyVal(ScheduledTaskProperty prop, KeyValuePair<string,object> propertyValue, bool forApi = false)
        {
            switch (propertyValue.Key)
            {
                case "startImmediately":
                    prop.StartImmediately = bool.Parse(propertyValue.Value.ToString());
                    break;
                case "taskType":
                    // Enum.ToObject does not check that the number is a defined member, so an
                    // input such as 99 gives an unnamed enum value rather than an error.
                    prop.TaskType = (AgentTaskType)Enum.ToObject(typeof(AgentTaskType), int.Parse(propertyValue.Value.ToString()));
                    break;
                case "timeType":
                    prop.TimeType = (TimeType)Enum.ToObject(typeof(TimeType),int.Parse(propertyValue.Value.ToString()));
                    break;
                case "weekType":
                    prop.WeekType = (ScheduledWeekType)Enum.ToObject(typeof(ScheduledWeekType), int.Parse(propertyValue.Value.ToString()));
                    break;
                case "eventType":
                    // An eventType is dropped unless TimeType is already VirusAttackDetection when
                    // this key arrives.
                    if(prop.TimeType == TimeType.VirusAttackDetection)
                        prop.EventType = (ScheduledEventType)Enum.ToObject(typeof(ScheduledEventType), int.Parse(propertyValue.Value.ToString()));
                    break;
                case "startDate":
                    // The form path casts directly, so Value must be a boxed DateTime. The API
                    // path unboxes to Int64 ticks, so a number boxed as any other type throws.
                    if (!forApi)
                        prop.StartDate = (DateTime) propertyValue.Value;
                    else
                        prop.StartDate = new DateTime((Int64) propertyValue.Value);
                    // Stored as UTC, as PostgreSQL's timestamp with time zone takes only UTC. Ticks
                    // build a DateTime of Unspecified kind, which ToUniversalTime treats as local.
                    prop.StartDate = prop.StartDate.ToUniversalTime();
                    break;
                case "serverTaskType":
                    prop.ServerTaskType = (ServerTaskType)Enum.ToObject(typeof(ServerTaskType), int.Parse(propertyValue.Value.ToString()));
                    break;
                case "reportType":
                    if (propertyValue.Value == null) break;
                    // API input is a raw ReportType number. Form input is a ReportTypeFlag that
                    // GetReportType maps to a ReportType.
                    prop.ReportType = forApi ?
                        (ReportType)Enum.ToObject(typeof(ReportType), Int64.Parse(propertyValue.Value.ToString())) :
                        ((ReportTypeFlag)Int64.Parse(propertyValue.Value.ToString())).GetReportType();
                    break;
                case "reportTypes":
                    if (propertyValue.Value == null) break;
                    prop.ReportTypes = propertyValue.Value.ToString();
                    break;
                case "appName":
                    prop.AppName = propertyValue.Value.ToString();
                    break;
                case "reportExportType":
                    prop.ReportExportType = (ReportExportType)Enum.ToObject(typeof(ReportExportType), Int32.Parse(propertyValue.Value.ToString()));
                    break;
                case "endDate":
                    // Only the form path accepts a null endDate. On the API path, unboxing null to
                    // Int64 throws NullReferenceException.
                    if (!forApi)
                        prop.EndDate = (DateTime?)propertyValue.Value;
                    else
                        prop.EndDate = new DateTime((Int64)propertyValue.Value);
                    // A null EndDate stays null, and a set one is moved to UTC in the same way as
                    // StartDate.
                    if (prop.EndDate != null)
                        prop.EndDate = prop.EndDate.Value.ToUniversalTime();
                    break;
                case "minute":
                    prop.Minute = int.Parse(propertyValue.Value.ToString());
                    break;
                case "hour":
                {
                    // An Hour-type hour is stored exactly as sent. Any other time type treats
                    // the hour as server-local and keeps only the UTC hour.
                    if (prop.TimeType == TimeType.Hour)
                    {
                        prop.Hour = int.Parse(propertyValue.Value.ToString());
                    }
                    else
                    {
                        //Get hour value by client timezone.
                        var dateTimeStr = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Local);
                        dateTimeStr = dateTimeStr.AddHours(int.Parse(propertyValue.Value.ToString()));
                        prop.Hour = dateTimeStr.ToUniversalTime().Hour;
                    }

                    break;
                }
                case "day":
                    // Day is kept only for Month schedules and ignored for every other time type.
                    if (prop.TimeType == TimeType.Month)
                        prop.Day = int.Parse(propertyValue.Value.ToString());
                    break;
                case "isEnd":
                    prop.IsEnd = Boolean.Parse(propertyValue.Value.ToString());
                    break;
                case "arguments":
                    prop.Arguments = propertyValue.Value.ToString();
                    break;
                case "filePaths":
                    // Arguments is overwritten with JSON such as {"filePaths":["a","b"]}.
                    // Whichever of "arguments" and "filePaths" is applied later wins.
                    prop.Arguments = JsonConvert.SerializeObject(new { filePaths = propertyValue.Value }).ToString();
                    break;
                case "threatCount":
                    prop.ThreatCount = Int32.Parse(propertyValue.Value.ToString());
                    break;
                case "threatDetectionMinute":
                    prop.ThreatDetectionMinute = Int32.Parse(propertyValue.Value.ToString());
                    break;
                case "whenTaskSucceedValue":
                    // These two keys store the follow-up task type for the success and failure
                    // outcomes. They are parsed like taskType.
                    prop.WhenTaskSucceedValue = (AgentTaskType)Enum.ToObject(typeof(AgentTaskType), int.Parse(propertyValue.Value.ToString()));
                    break;
                case "whenTaskFailedValue":
                    prop.WhenTaskFailedValue = (AgentTaskType)Enum.ToObject(typeof(AgentTaskType), int.Parse(propertyValue.Value.ToString()));
                    break;
                case "argumentsForWhenSuccess":
                    if (propertyValue.Value == null) break;
                    prop.ArgumentsForWhenSuccess = propertyValue.Value.ToString();
                    break;
                case "argumentsForWhenFailed":
                    if (propertyValue.Value != null)
                        prop.ArgumentsForWhenFailed = propertyValue.Value.ToString();
                    break;
            }
        }

        /// <summary>
        /// Builds a ReceiverInformation from whatever mail keys are present. Absent keys keep the
        /// new object's defaults, unknown keys are ignored, and a null value throws at ToString.
        /// </summary>
        internal static ReceiverInformation ParseReceiverInformation(Dictionary<string, object> values)
        {
            var receiverInformation = new ReceiverInformation();
            foreach (var (key, value) in values)
            {
                switch (key)
                {
                    case "mailSubject":
                        receiverInformation.MailSubject = value.ToString();
                        break;
                    case "mailContent":
                        receiverInformation.MailContent = value.ToString();
                        break;
                    case "mailTo":
                        receiverInformation.MailTo = value.ToString();
                        break;
                    case "bccList":
                        // The value's text must be a JSON array of strings, such as
                        // ["first","second"], for the deserializer to read it.
                        receiverInformation.BccList = JsonConvert.DeserializeObject<List<string>>(value.ToString());
                        break;
                    case "ccList":
                        receiverInformation.CcList = JsonConvert.DeserializeObject<List<string>>(value.ToString());
                        break;
                }
            }

            return receiverInformation;
        }

        /// <summary>
        /// Returns the deserialized "ldapUserDto" entry, or a freshly constructed LdapUserDto when
        /// that key is absent. Dictionary keys are unique, so at most one entry can match.
        /// </summary>
        internal static LdapUserDto LdapUserDtoInfo(Dictionary<string, object> values)
        {
            var ldapUserDto = new LdapUserDto(); ;

            foreach (var (key, value) in values)
            {
                ldapUserDto = key switch
                {
                    "ldapUserDto" => JsonConvert.DeserializeObject<LdapUserDto>(value.ToString()),
                    _ => ldapUserDto
                };
            }

            return ldapUserDto;
        }

        /// <summary>
        /// Form variant. It handles keys in dictionary enumeration order, takes the properties with
        /// forApi false in the order the JSON object gives them, and reads device and group lists
        /// as comma-separated text.
        /// </summary>
        internal static void SetPropertiesAndDevices(ValvarelDbContext dbContext,
            Dictionary<string, object> values, ScheduledTask scheduledTask, ScheduledTaskProperty prop)
        {
            foreach (var (key, value) in values)
            {
                switch (key)
                {
                    case "name":
                        // A null name is stored as an empty string rather than left null.
                        scheduledTask.Name = value?.ToString() ?? "";
                        break;
                    case "properties":
                    {
                        // The cast requires a JObject, so any other value type throws
                        // InvalidCastException. Entries are applied in the object's own key order,
                        // so the caller must list timeType before hour, day and eventType.
                        var propJson = (JObject) value;
                        var props = propJson.ToObject<Dictionary<string, object>>();
                        foreach (var propertyValue in props)
                            SetPropertyVal(prop, propertyValue);

                        // When endDate is absent, the schedule is marked open-ended by setting
                        // IsEnd to true. When endDate is present, IsEnd keeps whatever an "isEnd"
                        // key or the earlier value set.
                        if (!props.Any(x => x.Key == "endDate"))
                            prop.IsEnd = true;
                        break;
                    }
                    case "selectedDevices":
                    {
                        var deviceIdList = value.ToString()?.Split(',');
                        // Existing links are removed before new ones are added, so the list
                        // replaces them rather than merging. An empty string splits to a single
                        // empty item that is skipped, which clears all device links.
                        dbContext.ScheduledDevices.RemoveRange(scheduledTask.ScheduledDevices);
                        if (deviceIdList == null) break;

                        foreach (var deviceItem in deviceIdList)
                        {
                            if (string.IsNullOrEmpty(deviceItem)) continue;
                            // A malformed id throws FormatException here, whereas the group list
                            // skips malformed ids.
                            var deviceId = Guid.Parse(deviceItem);
                            // Each id costs its own query, and ids with no matching device are
                            // skipped silently. An id listed twice yields two link rows.
                            var device = dbContext.Devices.FirstOrDefault(x => x.Id == deviceId);
                            if (device == null) continue;
                            // The link is added only to the context set. The API variant also
                            // appends it to the task's ScheduledDevices collection.
                            dbContext.ScheduledDevices.Add(new ScheduledDevice
                            {
                                DeviceId = deviceId,
                                Device = device,
                                Id = Guid.NewGuid(),
                                ScheduledTaskId = scheduledTask.Id
                            });
                        }

                        break;
                    }
                    case "selectedGroups":
                    {
                        var groupIdList = value.ToString()?.Split(",");

                        // Group links are replaced the same way device links are, so an empty
                        // string removes them all.
                        dbContext.ScheduledGroups.RemoveRange(scheduledTask.ScheduledGroups);
                        if (groupIdList == null) break;
                        foreach (var groupItem in groupIdList)
                        {
                            if (string.IsNullOrEmpty(groupItem) || !Guid.TryParse(groupItem, out var groupId)) continue;
                            var group = dbContext.Groups.FirstOrDefault(x => x.Id == groupId);
                            if (group == null) continue;
                            dbContext.ScheduledGroups.Add(new ScheduledGroup
                            {
                                GroupId = groupId,
                                Id = Guid.NewGuid(),
                                Group = group,
                                ScheduledTaskId = scheduledTask.Id
                            });
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// API variant. It differs from the form path in three ways: the properties are applied
        /// with forApi true, they are applied in descending key order, and the device and group
        /// lists arrive as JSON arrays of id strings.
        /// </summary>
        internal static void SetPropertiesAndDevicesForApi(ValvarelDbContext dbContext,
            Dictionary<string, object> values, ScheduledTask scheduledTask, ScheduledTaskProperty prop)
        {
            foreach (var (key, value) in values)
            {
                switch (key)
                {
                    case "name":
                        scheduledTask.Name = value?.ToString() ?? "";
                        break;
                    case "properties":
                    {
                        var propJson = (JObject) value;
                        // Descending key order puts timeType ahead of hour, eventType and day,
                        // which depend on it. It also puts filePaths ahead of arguments, so a
                        // plain "arguments" value overwrites filePaths when both are sent.
                        var props = propJson.ToObject<Dictionary<string, object>>().OrderByDescending(x => x.Key);
                        foreach (var propertyValue in props)
                            SetPropertyVal(prop, propertyValue, true);

                        // Any enumerates the sorted sequence again. The rule is the same as the
                        // form path: no endDate key means IsEnd is true.
                        if (!props.Any(x => x.Key == "endDate"))
                            prop.IsEnd = true;
                        break;
                    }
                    case "selectedDevices":
                    {
                        // The value must be a JArray of strings, or the cast throws
                        // InvalidCastException.
                        var deviceIdList = ((JArray) value).ToObject<string[]>();
                        dbContext.ScheduledDevices.RemoveRange(scheduledTask.ScheduledDevices);
                        if (deviceIdList == null) break;
                        foreach (var deviceItem in deviceIdList)
                        {
                            if (string.IsNullOrEmpty(deviceItem)) continue;
                            var deviceId = Guid.Parse(deviceItem);
                            var device = dbContext.Devices.FirstOrDefault(x => x.Id == deviceId);
                            if (device == null) continue;
                            var scheduledDevice = new ScheduledDevice
                            {
                                DeviceId = deviceId,
                                Device = device,
                                Id = Guid.NewGuid(),
                                ScheduledTaskId = scheduledTask.Id
                            };
                            dbContext.ScheduledDevices.Add(scheduledDevice);
                            // The link is also appended to the in-memory collection, whose Count
                            // GetScheduledTaskStatus reads.
                            scheduledTask.ScheduledDevices.Add(scheduledDevice);
                        }

                        break;
                    }
                    case "selectedGroups":
                    {
                        var groupIdList = ((JArray) value).ToObject<string[]>();
                        dbContext.ScheduledGroups.RemoveRange(scheduledTask.ScheduledGroups);
                        if (groupIdList == null) break;
                        foreach (var groupItem in groupIdList)
                        {
                            // Empty or malformed group ids are skipped without error.
                            if (string.IsNullOrEmpty(groupItem) || !Guid.TryParse(groupItem, out var groupId))
                                continue;
                            
                            var group = dbContext.Groups.FirstOrDefault(x => x.Id == groupId);
                            if (group == null) continue;
                            var scheduledGroup = new ScheduledGroup()
                            {
                                GroupId = groupId,
                                Id = Guid.NewGuid(),
                                Group = group,
                                ScheduledTaskId = scheduledTask.Id
                            };
                            dbContext.ScheduledGroups.Add(scheduledGroup);
                            scheduledTask.ScheduledGroups.Add(scheduledGroup);
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Worked cases. Take an Hour task starting today at 09:30 while the active task has
        /// devices. At 09:15 UTC it has not started and reports Active. At 09:45 it has started and
        /// reports Expired. At exactly 09:30 it has not started, because the minute check is
        /// strict. A non-Hour task that started yesterday, ends tomorrow and is active with no
        /// devices or groups reports NoAssign, unless it is a Report task.
        /// </summary>
        internal static ScheduledTaskStatus GetScheduledTaskStatus(ScheduledTask scheduledTask)
        {
            // UTC is used because SetPropertyVal stores StartDate and EndDate converted to UTC,
            // and stores the Hour of non-Hour tasks as a UTC hour.
            var now = DateTime.UtcNow;
            // Only the first property row decides the status. A task with no properties returns
            // Undefined.
            var equal = scheduledTask.ScheduledTaskProperties.FirstOrDefault();
            if (equal != null)
            {
                // An Hour task counts as started once its date and stored hour and minute
                // are behind the current UTC time. Any other type counts as started from its start
                // date, compared by date only.
                if ((equal.TimeType == TimeType.Hour && equal.StartDate.Date < now.Date) ||
                    (equal.TimeType == TimeType.Hour && equal.StartDate.Date == now.Date &&
                     (equal.Hour < now.Hour || (equal.Hour == now.Hour && equal.Minute < now.Minute))) ||
                    (equal.TimeType != TimeType.Hour && equal.StartDate.Date <= now.Date))
                {
                    // A started task stays Active only while its EndDate is set and not yet
                    // passed. Hour tasks, and tasks with no EndDate, always fall through to
                    // Expired.
                    if (equal.TimeType != TimeType.Hour && (equal.EndDate != null && equal.EndDate >= now))
                    {
                        // Report tasks need no targets. Other task types need at least one device
                        // or group, or they report NoAssign.
                        return scheduledTask.IsActive
                            ? (equal.ServerTaskType == ServerTaskType.Report ||
                               scheduledTask.ScheduledDevices.Count != 0 ||
                               scheduledTask.ScheduledGroups.Count != 0
                                ? ScheduledTaskStatus.Active
                                : ScheduledTaskStatus.NoAssign)
                            : ScheduledTaskStatus.Passive;
                    }

                    return ScheduledTaskStatus.Expired;
                }

                // Target counts are checked first, so an active task with no devices or groups
                // reports NoAssign before its time type is considered, unless it is a Report task.
                if(scheduledTask.IsActive)
                {
                    // A task that has not started and is inactive is Passive. If it is active, it
                    // is WaitingStart for every time type except Hour, which reports Active.
                    return equal.ServerTaskType != ServerTaskType.Report && scheduledTask.ScheduledDevices.Count == 0 && scheduledTask.ScheduledGroups.Count == 0 ? ScheduledTaskStatus.NoAssign : equal.TimeType != TimeType.Hour ? ScheduledTaskStatus.WaitingStart : ScheduledTaskStatus.Active;
                }

                return ScheduledTaskStatus.Passive;
            }
            // A task with no property rows never reaches the date checks, whatever its IsActive
            // flag or target counts.
            return ScheduledTaskStatus.Undefined;
        }
    }
}
