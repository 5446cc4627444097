/*
 * Holds one device row for list views as plain properties with no logic. The query fills only the
 * unmarked members: name, group and platform text, last-seen time, host address, nickname, app
 * version and the license flag. The identifiers, enums, flags, risk value and database version
 * keep their default values until code sets them after the query.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using AutoMapper;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Concurrent;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Extensions;
using System.Text.Json.Serialization;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    /// <summary>
    /// Device row for list views. Members marked NotMapped are skipped by Entity Framework and must
    /// be filled in after the query.
    /// </summary>
    public class DeviceListDto
    {
        [NotMapped]
        public Guid Id { get; set; }

        public string Name { get; set; }

        [NotMapped]
        public Guid? GroupId { get; set; }

        public string DeviceGroup { get; set; }

        /// <summary>
        /// Only the PlatformName text comes from the query, so this enum stays at its default until
        /// it is set.
        /// </summary>
        [NotMapped]
        public DevicePlatform Platform { get; set; }

        public string PlatformName { get; set; }

        [NotMapped]
        public DeviceArchitecture Architecture { get; set; }

        [NotMapped]
        public bool IsProtected { get; set; }

        [NotMapped]
        public bool IsUpdateNeeded { get; set; }

        [NotMapped]
        public bool IsNotificated { get; set; }

        [NotMapped]
        public bool IsAgentInstalled { get; set; }

        [NotMapped]
        public bool IsSecurityAppInstalled { get; set; }

        [NotMapped]
        public DeviceStatus Status { get; set; }

        /// <summary>
        /// This is a non-nullable DateTime, so the query must give a value for every row.
        /// </summary>
        public DateTime LastSeenTime { get; set; }

        public string HostAddress { get; set; }

        public string Nickname { get; set; }

        [NotMapped]
        public AgentConnectivityStatus ConnectivityStatus{ get; set; }

        [NotMapped]
        public DeviceRiskStatus DeviceRiskStatus { get; set; }

        /// <summary>
        /// This and DeviceRiskStatus are both skipped by the query, so they read 0 and the enum
        /// default until set.
        /// </summary>
        [NotMapped]
        public int DeviceRiskValue { get; set; }

        public string AppVersion { get; set; }

        [NotMapped]
        public bool IsDistPoint { get; set; }

        [NotMapped]
        public bool IsOnlyAgent { get; set; }

        [NotMapped]
        public DevicePolicyStatus DevicePolicyStatus { get; set; }

        [NotMapped]
        public string DatabaseVersion { get; set; }

        /// <summary>
        /// Mapped by Entity Framework, unlike most flags here.
        /// </summary>
        public bool IsHaveLicense { get; set; }
    }
}
