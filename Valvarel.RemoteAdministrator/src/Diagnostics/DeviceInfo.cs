/*
 * Derives a display name and a fallback identifier for a device from its identifier list, and
 * reads a numeric build out of a dotted version string. Each method is a stateless lookup with a
 * fixed order of fallbacks.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public static class DeviceInfo
    {
        /// <summary>
        /// Prefers the computer name over the fully qualified domain name. The first identifier of
        /// a type is returned even when its Value is empty, and null comes back when the list is
        /// null or holds neither type.
        /// </summary>
        public static string GetDeviceName(IEnumerable<DeviceIdentifier> identifiers)
        {
            if (identifiers != null)
            {
                var nameIdentifier = identifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.ComputerName);
                if (nameIdentifier != null)
                {
                    return nameIdentifier.Value;
                }

                var dnsNameIdentifier = identifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.FullyQualifiedDomainName);
                if (dnsNameIdentifier != null)
                {
                    return dnsNameIdentifier.Value;
                }
            }

            return null;
        }

        public static string GetDeviceUniqueId(Device device)
        {
            var uniqueId = device.UniqueId;

            // Fallback order is software serial, then hardware serial, then the first identifier
            // with any non-empty value. An empty value at one step moves on to the next, and null
            // results if all are empty.
            if (string.IsNullOrEmpty(uniqueId))
            {
                uniqueId = device.DeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.SoftwareSerialNumber)?.Value;
                if (string.IsNullOrEmpty(uniqueId))
                {
                    uniqueId = device.DeviceIdentifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.HardwareSerialNumber)?.Value;
                    if (string.IsNullOrEmpty(uniqueId))
                    {
                        uniqueId = device.DeviceIdentifiers.FirstOrDefault(x => !string.IsNullOrEmpty(x.Value))?.Value;
                    }
                }
            }

            return uniqueId;
        }

        public static long GetSystemVersion(string agentAntivirusEngineVersion)
        {
            if (!string.IsNullOrWhiteSpace(agentAntivirusEngineVersion))
            {
                var parts = agentAntivirusEngineVersion.Split('.');
                return Convert.ToInt64(parts[parts.Length - 1]);
            }

            return 0;
        }
    }
}
