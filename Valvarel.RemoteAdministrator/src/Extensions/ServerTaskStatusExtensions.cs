/*
 * Maps a server task status to a display label. Language.English gives English text, and every
 * other language gives Turkish.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class ServerTaskStatusExtensions
{
    /// <summary>
    /// Undefined and any unlisted value give an empty string rather than throwing.
    /// </summary>
    public static string GetName(this ServerTaskStatus serverTaskStatus, Language culture) => serverTaskStatus switch
    {
        ServerTaskStatus.Undefined     => string.Empty,
        ServerTaskStatus.Waiting  => culture == Language.English ? "Waiting"  : "Bekliyor",
        ServerTaskStatus.Started  => culture == Language.English ? "Started"  : "Başladı",
        ServerTaskStatus.Finished => culture == Language.English ? "Finished" : "Tamamlandı",
        ServerTaskStatus.Failed   => culture == Language.English ? "Failed"   : "Hata Oluştu",
        ServerTaskStatus.Canceled => culture == Language.English ? "Canceled" : "İptal Edildi",
        _                         => string.Empty,
    };
}
