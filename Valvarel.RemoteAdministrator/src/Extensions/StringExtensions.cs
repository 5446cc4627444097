namespace Valvarel.RemoteAdministrator.Extensions;

/// <summary>
/// <c>value.IsNullOrEmpty()</c> as the external-media controllers call it on serial numbers, vendors and models.
/// </summary>
public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
