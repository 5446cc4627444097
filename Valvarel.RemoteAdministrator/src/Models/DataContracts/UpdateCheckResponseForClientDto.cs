/*
 * Carries the update-check answer sent to a client: API and database versions, dates held as long
 * values, license and update flags, and an attachment id. DatabaseVersions is a public field, not
 * a property, and starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateCheckResponseForClientDto
    {
        public long ApiVersion { get; set; }
        public long DatabaseVersion { get; set; }
        public List<long> DatabaseVersions = new List<long>();
        public long DatabaseDate { get; set; }
        public long ProgramDate { get; set; }
        public bool IsLicenseValid { get; set; }
        public bool IsConsecutiveUpdate { get; set; }
        public bool GetFullDatabase { get; set; }
        public Guid AttachmentId { get; set; }
        public bool ClearCSNCache { get; set; }
    }
}
