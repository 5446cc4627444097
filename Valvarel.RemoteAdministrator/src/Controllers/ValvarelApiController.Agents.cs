using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        /// <summary>
        /// The ids of the agents whose devices stand in the group or one of its subgroups.
        /// </summary>
        private async Task<Guid[]> GetAgentIdFromGroups(Guid? groupId)
        {
            Guid?[] subGroupIds = await _context.GetSubGroupsList(groupId).Select(x => (Guid?)x.Id).ToArrayAsync();

            return await _context.Agents
                .AsNoTracking()
                .Where(x => subGroupIds.Contains(x.Device.GroupId))
                .Select(x => x.Id)
                .ToArrayAsync();
        }
    }
}
