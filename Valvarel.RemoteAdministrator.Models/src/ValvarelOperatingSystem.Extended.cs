/*
 * Helpers for the ValvarelOperatingSystemFlag bit set. HasAll and HasAny test a mask against a
 * value, and GetEnumValue maps a single flag to the matching ValvarelOperatingSystem member.
 * Deployment stores OS support as this flag type, so these helpers let callers test or convert it.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public static class ValvarelOperatingSystemFlagExtensions
    {
        /// <summary>
        /// True only when every bit of the argument is set in self. With an argument of Windows10 |
        /// Windows11, a self holding only Windows10 fails HasAll but passes HasAny. A zero argument
        /// always passes.
        /// </summary>
        public static bool HasAll(this ValvarelOperatingSystemFlag self, ValvarelOperatingSystemFlag operatingSystemFlag)
        {
            return (self & operatingSystemFlag) == operatingSystemFlag;
        }

        /// <summary>
        /// A zero argument always gives false, since no bit can overlap.
        /// </summary>
        public static bool HasAny(this ValvarelOperatingSystemFlag self, ValvarelOperatingSystemFlag operatingSystemFlag)
        {
            return (self & operatingSystemFlag) != 0;
        }

        /// <summary>
        /// Matches exact values only. A combination such as Windows10 | Windows11 matches no arm
        /// unless it equals a named constant, so it falls to Undefined, as do unlisted values.
        /// </summary>
        public static ValvarelOperatingSystem GetEnumValue(this ValvarelOperatingSystemFlag self)
        {
            return self switch
            {
                ValvarelOperatingSystemFlag.Undefined => ValvarelOperatingSystem.Undefined,
                ValvarelOperatingSystemFlag.Windows7 => ValvarelOperatingSystem.Windows7,
                ValvarelOperatingSystemFlag.Windows8 => ValvarelOperatingSystem.Windows8,
                ValvarelOperatingSystemFlag.Windows81 => ValvarelOperatingSystem.Windows81,
                ValvarelOperatingSystemFlag.Windows10 => ValvarelOperatingSystem.Windows10,
                ValvarelOperatingSystemFlag.WindowsXP => ValvarelOperatingSystem.WindowsXP,
                ValvarelOperatingSystemFlag.WindowsVista => ValvarelOperatingSystem.WindowsVista,
                ValvarelOperatingSystemFlag.Android => ValvarelOperatingSystem.Android,
                ValvarelOperatingSystemFlag.iOS => ValvarelOperatingSystem.iOS,
                ValvarelOperatingSystemFlag.Debian => ValvarelOperatingSystem.Debian,
                ValvarelOperatingSystemFlag.Ubuntu => ValvarelOperatingSystem.Ubuntu,
                ValvarelOperatingSystemFlag.Linux => ValvarelOperatingSystem.Linux,
                ValvarelOperatingSystemFlag.Windows11 => ValvarelOperatingSystem.Windows11,
                ValvarelOperatingSystemFlag.MacOS => ValvarelOperatingSystem.MacOS,
                _ => ValvarelOperatingSystem.Undefined
            };
        }
    }
}
