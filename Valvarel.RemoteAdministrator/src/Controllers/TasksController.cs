/*
 * Returns the newest stored location of one device through an authenticated, rate-limited API
 * endpoint. A request first resolves the signed-in user from the database context and checks that
 * user against the tasks page. It then queries that device's location records and maps the first
 * match to a DTO. The result is sent with status 200, or 404 when the device has no records.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using ActionResult = Microsoft.AspNetCore.Mvc.ActionResult;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class TasksController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        private readonly HandleExceededInputControlHelper _inputControlHelper;
        private PushNotificationManager _pushNotificationManager = new PushNotificationManager();

        public TasksController(ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        // GET: api/Tasks/updateLocation/{deviceId}
        [HttpGet("updateLocation/{deviceId}")]
        public async Task<IActionResult> UpdateLocation(Guid deviceId)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Tasks);

            // Sorting by creation time descending before taking the first row picks the latest
            // entry, so records made at 10:00 and 10:05 yield the 10:05 one.
            var location = await _context.DeviceLocations.OrderByDescending(x => x.CreationTime).Where(x => x.DeviceId == deviceId).Select(x => new DeviceLocationDto(x)).FirstOrDefaultAsync();
            // Null means no location rows exist for this device id.
            if (location == null)
            {
                return NotFound();
            }

            return Ok(location);
        }
    }
}
