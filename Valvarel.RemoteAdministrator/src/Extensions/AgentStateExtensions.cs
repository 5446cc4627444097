/*
 * Turns an agent state into display text, picking the English label only for Language.English and
 * the Turkish label for every other culture.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Extensions;

public static class AgentStateExtensions
{
    /// <summary>
    /// Any culture other than English gets the Turkish text; Unknown and unlisted states give an
    /// empty string.
    /// </summary>
    public static string GetName(this AgentState agentState, Language culture)
    {
        switch (agentState)
        {
            // Undefined is listed on its own yet returns the same empty string as the default
            // branch.
            case AgentState.Undefined:
                return string.Empty;
            case AgentState.Running:
                return culture != Language.English ? "Çalışıyor" : "Running";
            case AgentState.Suspended:
                return culture != Language.English ? "Duraklatılmış" : "Suspended";
            case AgentState.UpdateNeeded:
                return culture != Language.English ? "Güncelleme Gerekiyor" : "Update Needed";
            case AgentState.RemovePlanned:
                return culture != Language.English ? "Planlı Kaldırma" : "Remove Planned";
            // Any AgentState value without a case here, including an integer cast to AgentState,
            // shows as blank text.
            default:
                return string.Empty;
        }
    }
}
