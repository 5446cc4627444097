/*
 * Describes one network adapter: its id, name, MAC, and IPv4 and IPv6 address, mask and subnet.
 * All of these are plain strings with no format check, so parsing falls to the code that reads
 * them.
 */
using System;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Http;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class NetworkAdapterDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Mac { get; set; }
        public string IPv4Address { get; set; }
        public string IPv4SubnetMask { get; set; }
        /// <summary>
        /// The subnet is stored apart from the address and mask, and nothing here derives it from
        /// them, so callers must keep the three consistent.
        /// </summary>
        public string IPv4Subnet { get; set; }
        public string IPv6Address { get; set; }
        public string IPv6SubnetMask { get; set; }
        public string IPv6Subnet { get; set; }
    }
}
