/*
 * Holds the answer to an update check: version numbers, license and update-mode flags, attachment
 * data and target platform values.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class UpdateCheckResponseDto
    {
        public UpdateCheckResponseDto()
        {
        }
        /// <summary>
        /// Copies only DatabaseVersion and AttachmentId from the mobile database record; every
        /// other member keeps its default.
        /// </summary>
        public UpdateCheckResponseDto(MobileUpdateDatabase mobileUpdateDatabase)
        {
            DatabaseVersion = mobileUpdateDatabase.DatabaseVersion;
            // A null AttachmentId becomes Guid.Empty, so callers test for Guid.Empty rather than
            // null.
            AttachmentId = mobileUpdateDatabase.AttachmentId ?? Guid.Empty;
        }

        public Guid ApiVersionId { get; set; }

        public long ApiVersion { get; set; }

        public long DatabaseVersion { get; set; }

        public long DatabaseDate { get; set; }

        public long ProgramDate { get; set; }

        public bool IsLicenseValid { get; set; }

        public bool IsConsecutiveUpdate { get; set; }
        public bool GetFullDatabase { get; set; }

        public Guid AttachmentId { get; set; }

        public ResetDatabaseV2Dto ResetDatabase { get; set; }

        public AttachmentDto Attachment { get; set; }
        public bool ClearCSNCache { get; set; }

        public ValvarelOperatingSystemFlag OperatingSystem { get; set; }
        public AppTypeFlag AgentType { get; set; }
        public ArchitectureFlag Architecture { get; set; }
        public Language Language { get; set; }

        /// <summary>
        /// A public field, not a property, initialized to an empty list, so it is never null on a
        /// new instance.
        /// </summary>
        public List<UpdateVersionDto> DatabaseVersions = new List<UpdateVersionDto>();
    }
}
