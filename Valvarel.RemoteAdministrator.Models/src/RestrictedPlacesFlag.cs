/*
 * Bit flags, one per restricted place, using bits 0–7 without a [Flags] attribute.
 */
namespace Valvarel.RemoteAdministrator.Models;

 public enum RestrictedPlacesFlag
{
    Undefined = 0,
    SettingsGeneral = 1 << 0,
    SettingsEndpoint = 1 << 1,
    SettingsAntivirus = 1 << 2,
    PageQuarantine = 1 << 3,
    PageWebProtection = 1 << 4,
    PageWhitelist = 1 << 5,
    PageFirewallRules = 1 << 6,
    Uninstall = 1 << 7,

    /// <summary>
    /// ORs all eight bits, 1 + 2 + … + 128 = 255, so a value has every place restricted exactly
    /// when (value &amp; Full) == Full.
    /// </summary>
    Full = SettingsGeneral | SettingsEndpoint | SettingsAntivirus |
        PageQuarantine | PageWebProtection | PageWhitelist | PageFirewallRules | Uninstall
}
