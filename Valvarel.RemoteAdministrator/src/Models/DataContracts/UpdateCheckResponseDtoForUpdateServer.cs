/*
 * Pairs an optional database reset with a list of update versions that starts empty.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class UpdateCheckResponseDtoForUpdateServer
    {
        public ResetDatabaseDto ResetDatabase { get; set; }
        public List<UpdateVersionDto> UpdateVersions { get; set; } = new List<UpdateVersionDto>();
    }
}
