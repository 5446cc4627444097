/*
 * Turns a Notification entity into the per-user NotificationByUserDto. Type, Message and TagType
 * come from the linked UserNotification's NotificationSetting, and fall back to the enum default
 * or empty text when either link is null. UserName follows the same creator rule as licenses, and
 * the stored Arguments text is parsed from JSON into an untyped object.
 */
using System;
using AutoMapper;
using Valvarel.RemoteAdministrator.Helpers;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class NotificationByUserDto
{
    public Guid Id { get; set; }

    public NotificationType Type { get; set; }

    public string UserName { get; set; }

    public bool IsRead { get; set; }

    public DateTime ModificationTime { get; set; }

    public string Message { get; set; }

    public NotificationTagType TagType { get; set; }

    public object Arguments { get; set; }
    
    public string LicenseKey { get; set; }
}

public class NotificationMessageDtoProfile : Profile
{
    public NotificationMessageDtoProfile()
    {
        // If UserNotification or its NotificationSetting is missing, Type and TagType take
        // default(enum) and Message becomes empty. UserName is empty with no creator, null for
        // GeneralVariables.DefaultRemoteAdmin, and the creator's name otherwise.
        CreateMap<Notification, NotificationByUserDto>()
            .ForMember(x => x.Type, opt => opt.MapFrom(o => o.UserNotification != null && o.UserNotification.NotificationSetting != null ? o.UserNotification.NotificationSetting.Type : default(NotificationType)))
            .ForMember(x => x.UserName, opt => opt.MapFrom(o => o.CreatedByUser != null ? o.CreatedByUser.Name == GeneralVariables.DefaultRemoteAdmin ? null : o.CreatedByUser.Name : string.Empty))
            .ForMember(x => x.Message, opt => opt.MapFrom(o => o.UserNotification != null && o.UserNotification.NotificationSetting != null ? o.UserNotification.NotificationSetting.Message : string.Empty))
            .ForMember(x => x.TagType, opt => opt.MapFrom(o => o.UserNotification != null && o.UserNotification.NotificationSetting != null ? o.UserNotification.NotificationSetting.NotificationTagType : default(NotificationTagType)))
            .ForMember(x => x.Arguments, opt => opt.MapFrom(o => MapArguments(o.Arguments)))
            .ForMember(x => x.LicenseKey, opt => opt.MapFrom(o => o.LicenseKey));
    }

    /// <summary>
    /// Works like NotificationDetailDto's helper: null or empty text and any JSON error give null.
    /// For example, "[1,2]" yields a JArray, while "{bad" yields null.
    /// </summary>
    private static object MapArguments(string arguments)
    {
        object argument = null;
        try
        {
            if (!string.IsNullOrEmpty(arguments))
            {
                argument = JsonConvert.DeserializeObject(arguments);
            }
        }
        catch (Exception ex)
        {
            // The caught exception goes to GetExceptionMessage in English, and the helper then
            // returns null.
            ex.GetExceptionMessage(weltaRel.ExceptionHandler.Models.Language.English);
            argument = null;
        }

        return argument;
    }
}
