/*
 * Builds an update-check request from a CheckUpdateDto by copying license, device, platform,
 * channel and component version fields one to one. Language is the one field that changes form:
 * the source value passes through LanguageFlagExtensions.GetLanguageFromCulture to become a
 * Language value.
 */
using System;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class CheckUpdateV2Dto
    {
        /// <summary>
        /// Leaves every property at its type default, for callers that fill the fields themselves.
        /// </summary>
        public CheckUpdateV2Dto()
        {
        }

        /// <summary>
        /// A null checkUpdateDto throws NullReferenceException on the first read, and every
        /// property is assigned, so no default value survives.
        /// </summary>
        public CheckUpdateV2Dto(CheckUpdateDto checkUpdateDto)
        {
            LicenseKey = checkUpdateDto.LicenseKey;
            DeviceUniqueId = checkUpdateDto.DeviceUniqueId;
            OperatingSystem = checkUpdateDto.OperatingSystem;
            UpdateChannel = checkUpdateDto.UpdateChannel;
            Architecture = checkUpdateDto.Architecture;
            AppType = checkUpdateDto.AppType;
            Language = LanguageFlagExtensions.GetLanguageFromCulture(checkUpdateDto.Language);
            ApiVersion = checkUpdateDto.ApiVersion;
            GmsVersion = checkUpdateDto.GmsVersion;
            GbsVersion = checkUpdateDto.GbsVersion;
            PesVersion = checkUpdateDto.PesVersion;
            UasVersion = checkUpdateDto.UasVersion;
            Products = checkUpdateDto.Products;
        }

        public string LicenseKey { get; set; }

        public string DeviceUniqueId { get; set; }

        public ValvarelOperatingSystem OperatingSystem { get; set; }

        public UpdateChannel UpdateChannel { get; set; }

        public DeviceArchitecture Architecture { get; set; }

        public AgentType AppType { get; set; }

        public Language Language { get; set; }

        public long ApiVersion { get; set; }

        public long GmsVersion { get; set; }

        public long GbsVersion { get; set; }

        public long PesVersion { get; set; }

        public long UasVersion { get; set; }

        public int Products { get; set; }
    }
}
