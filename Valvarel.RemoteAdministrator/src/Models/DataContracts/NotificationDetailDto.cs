/*
 * Carries a notification setting's full configuration: type, severity, name, message, thresholds,
 * selected users and mail fields. An instance built without those values defaults to Error
 * severity, 1 day, 1 event and 15 minutes. The nested AutoMapper profile maps NotificationSetting
 * to this DTO and passes PercentageRatioArguments through a JSON parse.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class NotificationDetailDto
{
    public Guid Id { get; set; }

    public NotificationType Type { get; set; }

    public SeverityType SeverityType { get; set; } = SeverityType.Error;

    public string Name { get; set; }

    public string Message { get; set; }

    public int Day { get; set; } = 1;

    public int NumberOfEvents { get; set; } = 1;
    
    public int Minutes { get; set; } = 15;

    public List<Guid> SelectedUsers { get; set; } = new List<Guid>();

    public string PercentageRatioArguments { get; set; }

    public NotificationSettingsFlag NotificationSettingsFlag { get; set; }

    public string MailTo { get; set; }

    public string CcList { get; set; }

    public string BccList { get; set; }

    public string MailSubject { get; set; }

    public string MailContent { get; set; }
    
    public class NotificationDetailDtoProfile : Profile
    {
        public NotificationDetailDtoProfile()
        {
            CreateMap<NotificationSetting, NotificationDetailDto>()
                .ForMember(x => x.PercentageRatioArguments, opt => opt.MapFrom(o => MapArguments(o.PercentageRatioArguments)));
        }

        /// <summary>
        /// Parses stored JSON text into an untyped Json.NET result. For example, "{\"a\":1}" gives
        /// a JObject, while null, empty or malformed text gives null.
        /// </summary>
        private static object MapArguments(string arguments)
        {
            object argument = null;
            try
            {
                // Null or empty text skips the deserializer entirely and returns the initial null.
                if (!string.IsNullOrEmpty(arguments))
                {
                    argument = JsonConvert.DeserializeObject(arguments);
                }
            }
            catch (Exception ex)
            {
                // A parse failure is passed to GetExceptionMessage with English as the language.
                // The helper then returns null, so bad stored text does not stop the mapping.
                ex.GetExceptionMessage(weltaRel.ExceptionHandler.Models.Language.English);
                argument = null;
            }

            return argument;
        }
    }
}
