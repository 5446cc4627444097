/*
 * The same response shape as UpdateCheckResponseDtoForUpdateServer, built on the V2 reset and
 * version types.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateCheckResponseDtoForUpdateServerV2
    {
        public ResetDatabaseV2Dto ResetDatabase { get; set; }
        public List<UpdateVersionV2Dto> UpdateVersions { get; set; } = new List<UpdateVersionV2Dto>();
    }
}
