/*
 * Serves an authorized GET at api/IoCLogs, hidden from the API explorer, that lists IoC log
 * entries as IoCLogDto rows. It follows the same steps as the installation-aware listing but has
 * no AgentId filter. The steps are: find the signed-in user, check page permission and admin
 * status, and take partner-permitted groups from the request. The untracked IoCLogs query is
 * narrowed by the partner groups or, for users who are neither admin nor permitted, by their own
 * groups. The projected query is then passed to DataTableQuery.ExecuteAsync. Failures from the
 * admin check, the partner-group lookup or the query run return 400 with a message.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class IoCLogsController : Controller
    {
        /// <summary>
        /// Used for the user lookup, the permission and admin checks, the partner-group lookup and
        /// the log query itself.
        /// </summary>
        private readonly ValvarelDbContext _context;
        /// <summary>
        /// Supplies the configuration that ProjectTo uses to turn IoCLogs rows into IoCLogDto.
        /// </summary>
        private readonly IMapper _mapper;

        public IoCLogsController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.IoCList, PageId.IoCList);


            UserHelperResponse checkUserAdminResponse = await UserHelper.CheckUserAdmin(_context, user.Id);

            // A non-empty message from the admin check stops the request with 400 before the query
            // is built.
            if (!string.IsNullOrEmpty(checkUserAdminResponse.Message))
            {
                return BadRequest(checkUserAdminResponse.Message);
            }



            var query = _context.IoCLogs.AsNoTracking();

            List<Guid> permittedGroupsIds = new List<Guid>();

            try
            {
                // Any exception thrown here, including from the cast to List<Guid>, becomes a 400
                // response.
                permittedGroupsIds = (List<Guid>)await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception e)
            {
               return BadRequest(e.Message);
            }

            // Partner groups win when present; otherwise admins and permitted users keep the
            // unfiltered query, and everyone else is limited to their PermittedGroups.
            if (permittedGroupsIds == null || !permittedGroupsIds.Any())
            {
                if (!checkUserAdminResponse.IsAdmin && !checkUserAdminResponse.IsPermitted)
                {
                    var whereIoCLogForGroupIds = ExpressionHelper.IoCLogEntryCreateWhereExpressionForGroupId(_context,
                        user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                    if (whereIoCLogForGroupIds != null)
                    {
                        query = query.Where(whereIoCLogForGroupIds);
                    }
                }
            }
            else
            {
                var whereIoCLogForGroupIds =
                    ExpressionHelper.IoCLogEntryCreateWhereExpressionForGroupId(_context, permittedGroupsIds, user?.Culture);

                // A null expression leaves the query unfiltered by group.
                if (whereIoCLogForGroupIds != null)
                {
                    query = query.Where(whereIoCLogForGroupIds);
                }
            }

            try
            {
                // Entries from every installation the caller may see are included, and the
                // identity selector passes each DTO through unchanged.
                var result = await DataTableQuery.ExecuteAsync(this, query.ProjectTo<IoCLogDto>(_mapper.ConfigurationProvider), x => x);

                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }
    }
}
