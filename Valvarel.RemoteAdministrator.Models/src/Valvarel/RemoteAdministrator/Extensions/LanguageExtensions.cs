/*
 * Maps a culture code to Language. Only an exact "en" gives English; "en-US", "EN" and null all
 * give Turkish.
 */
using weltaRel.ExceptionHandler.Models;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class LanguageExtensions
{
    public static Language GetLanguageEnum(this string culture)
    {
        return culture switch
        {
            "en" => Language.English,
            _ => Language.Turkish
        };
    }
}
