/*
 * Groups the media and MIME lists of a device control setting into one object.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    using System.Collections.Generic;
    using Valvarel.RemoteAdministrator.Models.DataContracts;

    public class DeviceControlDto
    {
        /// <summary>
        /// Every list starts empty rather than null, so readers can enumerate any of them without a
        /// null check unless a caller assigns null.
        /// </summary>
        public List<string> MediaTypeList { get; set; } = new List<string>();

        public List<MediaPermissionDto> SelectedWhitelistMedia { get; set; } = new List<MediaPermissionDto>();

        public List<MediaPermissionDto> SelectedBlacklistMedia { get; set; } = new List<MediaPermissionDto>();

        public List<MimeTypeDto> MimeTypes { get; set; } = new List<MimeTypeDto>();

        public List<MediaWhitelistEntryClientDto> WhitelistUsbMediaEntries { get; set; } = new List<MediaWhitelistEntryClientDto>();

        public List<MediaBlacklistEntryClientDto> BlacklistUsbMediaEntries { get; set; } = new List<MediaBlacklistEntryClientDto>();

        /// <summary>
        /// Has the same element type as MimeTypes but is a separate list.
        /// </summary>
        public List<MimeTypeDto> MimeTypeEntries { get; set; } = new List<MimeTypeDto>();

        public List<MediaTypeDto> MediaTypeEntries { get; set; } = new List<MediaTypeDto>();
    }
}
