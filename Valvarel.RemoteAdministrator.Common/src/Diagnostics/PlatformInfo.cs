/*
 * Turns the platform, product type and version string that a device reports into a vendor name, a
 * display name such as Windows Server 2012 R2, or a ValvarelOperatingSystem value, and maps that
 * value back to a platform and display name. GetPlatformName resolves Windows names by scanning
 * the shared KnownWindowsEditions table. GetOperatingSystem decides from the version numbers alone
 * through nested switches, so changing one of them does not change the other. No method keeps
 * state, and the table is only read after type initialization, so the methods can be called in any
 * order.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public static class PlatformInfo
    {
        /// <summary>
        /// Lookup table for GetPlatformName, scanned with FirstOrDefault, so the first matching
        /// entry wins and order breaks ties. For 10.0 workstations "10" sits before "11", and for
        /// 10.0 servers "Server 2016" sits before the entries that carry a build number. Entries
        /// given no build number hold 0. "XP" 5.1 has no product type, which lets it match whatever
        /// product type is reported. Only "11", "Server 2019" and "Server 2022" carry build
        /// numbers, and the build tests in GetPlatformName compare against those.
        /// </summary>
        private static readonly WindowsEditionInfo[] KnownWindowsEditions = new[]
        {
            new WindowsEditionInfo("XP", 5, 1),
            new WindowsEditionInfo("Server 2003", 5, 2, DevicePlatformProductType.Server),
            new WindowsEditionInfo("XP", 5, 2, DevicePlatformProductType.Workstation),
            new WindowsEditionInfo("Vista", 6, 0, DevicePlatformProductType.Workstation),
            new WindowsEditionInfo("Server 2008", 6, 0, DevicePlatformProductType.Server),
            new WindowsEditionInfo("Server 2008 R2", 6, 1, DevicePlatformProductType.Server),
            new WindowsEditionInfo("7", 6, 1, DevicePlatformProductType.Workstation),
            new WindowsEditionInfo("Server 2012", 6, 2, DevicePlatformProductType.Server),
            new WindowsEditionInfo("8", 6, 2, DevicePlatformProductType.Workstation),
            new WindowsEditionInfo("Server 2012 R2", 6, 3, DevicePlatformProductType.Server),
            new WindowsEditionInfo("8.1", 6, 3, DevicePlatformProductType.Workstation),
            new WindowsEditionInfo("10", 10, 0, DevicePlatformProductType.Workstation),
            new WindowsEditionInfo("11", 10, 0, DevicePlatformProductType.Workstation, BuildNumberList.Windows11),
            new WindowsEditionInfo("Server 2016", 10, 0, DevicePlatformProductType.Server),
            new WindowsEditionInfo("Server 2019", 10, 0, DevicePlatformProductType.Server, BuildNumberList.WindowsServer2019),
            new WindowsEditionInfo("Server 2022", 10, 0, DevicePlatformProductType.Server, BuildNumberList.WindowsServer2022)
        };

        /// <summary>
        /// Only Android and Windows have a vendor; every other platform, Undefined included, yields
        /// an empty string rather than null.
        /// </summary>
        public static string GetPlatformVendor(DevicePlatform platform)
        {
            switch (platform)
            {
                case DevicePlatform.Android:
                    return "Google";
                case DevicePlatform.Windows:
                    return "Microsoft";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only Windows is refined by version and product type; Android gets a fixed name and
        /// Undefined an empty string.
        /// </summary>
        public static string GetPlatformName(DevicePlatform platform, DevicePlatformProductType productType, DevicePlatformSuiteMask suiteMask, string version)
        {
            switch (platform)
            {
                case DevicePlatform.Undefined:
                    return string.Empty;
                case DevicePlatform.Windows:
                    Version ver;
                    // Version.TryParse needs two to four numeric parts, so a null or malformed
                    // string falls through to the bare name Windows. A two-part string such as
                    // 10.0 parses with Build set to -1, and the build comparisons below see that
                    // -1.
                    if (Version.TryParse(version, out ver))
                    {
                        WindowsEditionInfo s = null;
                        // Any product type other than Server, Undefined included, takes the
                        // workstation predicate. There an Undefined report can match only entries
                        // with no product type, so of the table only XP 5.1.
                        if (productType == DevicePlatformProductType.Server)
                        {
                            // Below the Server 2022 build, a build that is also below the Server
                            // 2019 build matches on version and product type alone, so a 6.3
                            // server gets Server 2012 R2 and a 10.0 server gets Server 2016. From
                            // the Server 2019 build up, an entry matches only if its own build
                            // number is at least the reported build and below the Server 2022
                            // build, which rules out Server 2016 with its 0.
                            if (ver.Build < BuildNumberList.WindowsServer2022)
                            {
                                s = KnownWindowsEditions.FirstOrDefault(x => x.MajorVersion == ver.Major && x.MinorVersion == ver.Minor && (x.ProductType == DevicePlatformProductType.Undefined || x.ProductType == productType) && (ver.Build < BuildNumberList.WindowsServer2019 || (x.BuildNumber >= ver.Build && x.BuildNumber < BuildNumberList.WindowsServer2022)));
                            }
                            else
                            {
                                // At or above the Server 2022 build, an entry qualifies only if
                                // its own build number is at least the reported build, so the
                                // entries stored with build 0 drop out for any positive build.
                                s = KnownWindowsEditions.FirstOrDefault(x => x.MajorVersion == ver.Major && x.MinorVersion == ver.Minor && (x.ProductType == DevicePlatformProductType.Undefined || x.ProductType == productType) && x.BuildNumber >= ver.Build);
                            }
                        }
                        else
                        {
                            // For workstations, builds below Windows 11 match on version only, so
                            // 10.0 gives "10". Later builds need an entry from the Windows 11 build
                            // on, so every Windows 11 build gives "11".
                            s = KnownWindowsEditions.FirstOrDefault(x => x.MajorVersion == ver.Major && x.MinorVersion == ver.Minor && (x.ProductType == DevicePlatformProductType.Undefined || x.ProductType == productType) && (ver.Build < BuildNumberList.Windows11 || x.BuildNumber >= BuildNumberList.Windows11));
                        }

                        // A matched name is prefixed, so Server 2016 becomes Windows Server 2016;
                        // no match falls through to the bare Windows below.
                        if (s != null)
                            return "Windows " + s.Name;
                    }

                    return "Windows";
                case DevicePlatform.Android:
                    return "Android";
                default:
                    // Any other platform value is shown by its enum name, for example Platform
                    // Linux.
                    return string.Format("Platform {0}", platform);
            }
        }

        /// <summary>
        /// Classifies by major and minor version through switches, not the table, so product type
        /// plays no part and a server reporting 6.1 comes out as Windows7.
        /// </summary>
        public static ValvarelOperatingSystem GetOperatingSystem(DevicePlatform platform, string version)
        {
            switch (platform)
            {
                case DevicePlatform.Undefined:
                    return ValvarelOperatingSystem.Undefined;

                case DevicePlatform.Windows:
                    Version ver;
                    if (Version.TryParse(version, out ver))
                    {
                        var operatingSystem = ValvarelOperatingSystem.Undefined;

                        // https://docs.microsoft.com/en-us/windows/win32/sysinfo/operating-system-version

                        switch (ver.Major)
                        {
                            // Every 5.x minor counts as XP, 5.2 included; majors other than 5, 6
                            // and 10 keep the initial Undefined.
                            case 5:
                                operatingSystem = ValvarelOperatingSystem.WindowsXP;
                                break;
                            case 6:
                                // Minors outside 0 to 3 leave the result Undefined.
                                switch (ver.Minor)
                                {
                                    case 0:
                                        operatingSystem = ValvarelOperatingSystem.WindowsVista;
                                        break;

                                    case 1:
                                        operatingSystem = ValvarelOperatingSystem.Windows7;
                                        break;

                                    case 2:
                                        operatingSystem = ValvarelOperatingSystem.Windows8;
                                        break;

                                    case 3:
                                        operatingSystem = ValvarelOperatingSystem.Windows81;
                                        break;
                                }
                                break;

                            case 10:
                                switch (ver.Minor)
                                {
                                    case 0:
                                        // On 10.0, build 22000 and above counts as Windows 11. A
                                        // two-part string such as 10.0 has Build -1 and so counts
                                        // as Windows 10, and any other 10.x minor is also taken as
                                        // Windows 10.
                                        operatingSystem = ver.Build >= 22000 ? ValvarelOperatingSystem.Windows11 : ValvarelOperatingSystem.Windows10;
                                        break;
                                    default:
                                        operatingSystem = ValvarelOperatingSystem.Windows10;
                                        break;
                                }
                                break;
                        }

                        return operatingSystem;
                    }

                    // Reached only when the Windows version string fails to parse; control leaves
                    // the switch and returns Undefined.
                    break;

                case DevicePlatform.Android:
                    return ValvarelOperatingSystem.Android;

                case DevicePlatform.Linux:
                    // Matching is a case-insensitive substring test on the version text with
                    // Ubuntu tested first. A string containing both words yields Ubuntu, and one
                    // containing neither yields the generic Linux.
                    if (version.ToLowerInvariant().Contains("ubuntu"))
                    {
                        return ValvarelOperatingSystem.Ubuntu;
                    }
                    else if (version.ToLowerInvariant().Contains("debian"))
                    {
                        return ValvarelOperatingSystem.Debian;
                    }
                    else
                    {
                        return ValvarelOperatingSystem.Linux;
                    }
            }

            // Platforms with no case above end here as Undefined.
            return ValvarelOperatingSystem.Undefined;
        }

        /// <summary>
        /// Reverse mapping to a platform and display name; no version string is produced. For
        /// Android and generic Linux only Platform is assigned, and PlatformName stays as the new
        /// object holds it.
        /// </summary>
        public static DevicePlatformAndVersion ConvertOperatingSystem(ValvarelOperatingSystem operatingSystem)
        {
            var devicePlatformAndVersion = new DevicePlatformAndVersion();

            switch (operatingSystem)
            {
                case ValvarelOperatingSystem.WindowsXP:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows XP";
                    break;
                case ValvarelOperatingSystem.WindowsVista:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows Vista";
                    break;
                case ValvarelOperatingSystem.Windows7:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows 7";
                    break;
                case ValvarelOperatingSystem.Windows8:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows 8";
                    break;
                case ValvarelOperatingSystem.Windows81:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows 8.1";
                    break;
                case ValvarelOperatingSystem.Windows10:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows 10";
                    break;
                case ValvarelOperatingSystem.Windows11:
                    devicePlatformAndVersion.Platform = DevicePlatform.Windows;
                    devicePlatformAndVersion.PlatformName = "Windows 11";
                    break;
                case ValvarelOperatingSystem.Android:
                    devicePlatformAndVersion.Platform = DevicePlatform.Android;
                    break;
                case ValvarelOperatingSystem.Debian:
                    devicePlatformAndVersion.Platform = DevicePlatform.Linux;
                    devicePlatformAndVersion.PlatformName = "Debian";
                    break;
                case ValvarelOperatingSystem.Ubuntu:
                    devicePlatformAndVersion.Platform = DevicePlatform.Linux;
                    devicePlatformAndVersion.PlatformName = "Ubuntu";
                    break;
                case ValvarelOperatingSystem.Linux:
                    devicePlatformAndVersion.Platform = DevicePlatform.Linux;
                    break;
                case ValvarelOperatingSystem.MacOS:
                    devicePlatformAndVersion.Platform = DevicePlatform.MacOS;
                    devicePlatformAndVersion.PlatformName = "macOS";
                    break;
                // Undefined and any unlisted value return the object as constructed, with neither
                // property assigned.
                default:
                    break;
            }

            return devicePlatformAndVersion;
        }

        /// <summary>
        /// One table entry, fixed at construction. Omitted arguments give BuildNumber 0 and
        /// ProductType Undefined, and both defaults take part in the matching in GetPlatformName.
        /// </summary>
        private class WindowsEditionInfo
        {
            public WindowsEditionInfo(string name, int majorVersion, int minorVersion, DevicePlatformProductType productType = DevicePlatformProductType.Undefined, int buildNumber = 0)
            {
                Name = name;
                MajorVersion = majorVersion;
                MinorVersion = minorVersion;
                ProductType = productType;
                BuildNumber = buildNumber;
            }

            public string Name { get; }
            public int MinorVersion { get; }
            public int MajorVersion { get; }
            public int BuildNumber { get; }
            public DevicePlatformProductType ProductType { get; }
        }
    }
}
