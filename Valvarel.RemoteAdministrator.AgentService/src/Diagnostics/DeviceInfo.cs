/*
 * Derives identifying values for a device from its identifier list and parses a numeric build from
 * a version string. Each lookup tries identifier types in a fixed priority order and falls back to
 * the next only when the earlier one is missing or empty.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvarel.RemoteAdministrator.AgentService.Diagnostics
{
    public static class DeviceInfo
    {
        /// <summary>
        /// Prefers the hardware serial number, then the Windows Update UUID; returns null when
        /// identifiers is null or holds neither type. A matching entry's Value is returned even if
        /// empty.
        /// </summary>
        public static string GetDeviceName(IEnumerable<DeviceIdentifier> identifiers)
        {
            if (identifiers != null)
            {
                var serialNo = identifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.HardwareSerialNumber);

                if (serialNo != null)
                {
                    return serialNo.Value;
                }

                var identifierWindowsUpdateUuid = identifiers.FirstOrDefault(x => x.Type == DeviceIdentifierType.WindowsUpdateUuid);

                if (identifierWindowsUpdateUuid is not null)
                {
                    return identifierWindowsUpdateUuid.Value;
                }
            }

            return null;
        }

        public static string GetDeviceUniqueId(Device device)
        {
            // Order is UniqueId, then SoftwareSerialNumber, then MachineGuid, then the first
            // identifier with any non-empty value; the result may still be null or empty.
            string uuid = device.UniqueId;

            if (string.IsNullOrEmpty(uuid))
            {
                uuid = device.DeviceIdentifiers.FirstOrDefault(
                    x => x.Type == DeviceIdentifierType.SoftwareSerialNumber
                    )?.Value;

                if (string.IsNullOrEmpty(uuid))
                {
                    uuid = device.DeviceIdentifiers.FirstOrDefault(
                        x => x.Type == DeviceIdentifierType.MachineGuid
                        )?.Value;

                    if (string.IsNullOrEmpty(uuid))
                    {
                        uuid = device.DeviceIdentifiers.FirstOrDefault(
                            x => !string.IsNullOrEmpty(x.Value)
                            )?.Value;
                    }
                }
            }

            return uuid;
        }

        /// <summary>
        /// Returns the last dot-separated part as a number, e.g. "4.1.2345" gives 2345 and "17"
        /// gives 17; null or blank input gives 0, and a non-numeric last part makes Convert.ToInt64
        /// throw FormatException.
        /// </summary>
        public static long GetSystemVersion(string agentAntivirusEngineVersion)
        {
            if (!string.IsNullOrWhiteSpace(agentAntivirusEngineVersion))
            {
                string[] parts = agentAntivirusEngineVersion.Split('.');

                return Convert.ToInt64(parts[^1]);
            }

            return 0;
        }
    }
}
