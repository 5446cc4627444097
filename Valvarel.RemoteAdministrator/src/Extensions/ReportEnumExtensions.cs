using System.Text.RegularExpressions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Extensions;

/// <summary>
/// Display texts of the enum values that the reports write into cells.
/// </summary>
public static class ReportEnumExtensions
{
    /// <summary>
    /// The member name with a space before each word, e.g. EndpointSecurity gives "Endpoint
    /// Security".
    /// </summary>
    private static string SplitWords(string name) => Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");

    public static string GetNameString(this AgentType agentType) => SplitWords(agentType.ToString());

    /// <summary>
    /// x86 and x64 as PlatformHelper writes them; other architectures by their member name.
    /// </summary>
    public static string GetName(this DeviceArchitecture architecture) => architecture switch
    {
        DeviceArchitecture.Undefined => string.Empty,
        DeviceArchitecture.X86 => "x86",
        DeviceArchitecture.Amd64 => "x64",
        _ => architecture.ToString()
    };

    public static string GetName(this DeviceLastConnectionType type, Language culture) => type switch
    {
        DeviceLastConnectionType.OneDay => culture == Language.English ? "Last 24 Hours" : "Son 24 Saat",
        DeviceLastConnectionType.FourteenDays => culture == Language.English ? "1-14 Days" : "1-14 Gün",
        DeviceLastConnectionType.MoreThanFourteenDays => culture == Language.English ? "More Than 14 Days" : "14 Günden Fazla",
        _ => string.Empty
    };

    public static string GetName(this AuditLogDomain value, string culture) => SplitWords(value.ToString());

    public static string GetName(this AuditLogSeverity value, string culture) => SplitWords(value.ToString());

    public static string GetName(this AuditLogActionType value, string culture) => SplitWords(value.ToString());
}
