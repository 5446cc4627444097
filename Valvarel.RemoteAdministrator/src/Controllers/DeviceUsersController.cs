/*
 * Returns the users recorded for one device as a table query result. A request first loads the
 * signed-in user, then runs the user helper's page check for the devices page and its group check
 * for the requested device. Only after both checks does it project that device's user rows to DTOs
 * and hand the query to the table helper.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DeviceUsersController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        public DeviceUsersController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetDeviceUsers(Guid id)
        {
            try
            {                
                User user = await this.FindAuthenticatedUserAsync(_context);
                UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);
                // The single id goes in a one-item list with isDevice set. The AuditLog passed
                // here is new and not used afterwards.
                await UserHelper.CheckUserPermittedGroupAsync(_context, user, new AuditLog(), new List<Guid>() { id }, isDevice: true);

                // AsNoTracking fits a read-only query. ProjectTo maps inside the query, so only
                // DTO columns are fetched.
                var query = _context.DeviceUsers.Where(x => x.DeviceId == id).AsNoTracking().ProjectTo<DeviceUserDto>(_mapper.ConfigurationProvider);
                // The identity selector returns each DTO unchanged.
                DataTableQueryResult<DeviceUserDto> result = await DataTableQuery.ExecuteAsync(this, query, x => x);
                return Ok(result); ;
            }
            catch (Exception)
            {
                throw ;
            }      
        }
    }
}
