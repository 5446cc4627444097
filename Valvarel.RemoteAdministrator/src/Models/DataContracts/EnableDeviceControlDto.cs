/*
 * Bundles device-control settings: a numeric MediaTypes value, a list of media type names, the
 * selected USB, whitelist and blacklist media, and MIME types. Every list starts empty, so callers
 * can add items without first checking for null.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class EnableDeviceControlDto
    {
        public long MediaTypes { get; set; }
        public List<string> MediaTypeList { get; set; } = new List<string>();
        public List<MediaPermissionDto> SelectedUsbMedia { get; set; } = new List<MediaPermissionDto>();
        public List<MediaPermissionDto> SelectedWhitelistMedia { get; set; } = new List<MediaPermissionDto>();
        public List<MediaPermissionDto> SelectedBlacklistMedia { get; set; } = new List<MediaPermissionDto>();
        public List<MimeTypeDto> MimeTypes { get; set; } = new List<MimeTypeDto>();
    }
}
