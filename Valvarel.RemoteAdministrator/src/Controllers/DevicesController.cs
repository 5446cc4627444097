/*
 * Serves device data as JSON: a single device with its identifiers, adapters and agents, a paged
 * device list, devices unseen for ten days, device counts by last-connection age, and distinct
 * platform names. It also has one anonymous endpoint that resolves a mobile registration link.
 * Each authenticated action resolves the caller through FindAuthenticatedUserAsync on the shared
 * DbContext and runs the UserHelper checks for the Devices page. When CheckUserAdmin reports the
 * caller is neither admin nor permitted, the device query is narrowed by an ExpressionHelper
 * predicate built from the user's permitted groups. Table results go through
 * DataTableQuery.ExecuteAsync, which receives the controller itself, the query and a per-row
 * mapping function.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using ValvarelWebHost = Valvarel.RemoteAdministrator.Common.Core.ValvarelWebHost;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class DevicesController : Controller
    {
        /// <summary>
        /// The context, mapper and input-control helper are all supplied through the constructor
        /// and stored for the lifetime of the request.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        private readonly HandleExceededInputControlHelper _inputControlHelper;
        public DevicesController(ValvarelDbContext context, IMapper mapper,
            HandleExceededInputControlHelper inputControlHelper)
        {
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        [HttpGet("{id:guid}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);
            // Identifiers, adapters and agents are loaded in the same query so that the mapping
            // and the App-agent lookup below see them filled in.
            var device = await _context.Devices.Include(x => x.DeviceIdentifiers).Include(x => x.NetworkAdapters)
                .Include(x => x.Agents)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (device == null) return NotFound();
            // The group check uses the id of the device that was found, so an unknown id gets a
            // 404 before this check runs.
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, new AuditLog(), new List<Guid>() {device.Id}, isDevice: true);
            var result = _mapper.Map<DeviceDto>(device);

            // Only Android and iOS devices get a location, and it is the newest row by
            // CreationTime; with rows at 09:00 and 12:00, the 12:00 row is used.
            if (device.PlatformType == DevicePlatform.Android || device.PlatformType == DevicePlatform.Ios)
            {
                // Add locations
                var locationDevice = await _context.DeviceLocations.Where(x => x.DeviceId == id)
                    .OrderByDescending(x => x.CreationTime).FirstOrDefaultAsync();
                if (locationDevice is not null)
                    result.DeviceLocation = new DeviceLocationDto(locationDevice);

                // The SSN-lock flag comes from the first agent of type App; a device with no such
                // agent reports false.
                var agent = device.Agents.FirstOrDefault(x => x.Type == AgentType.App);
                result.IsSsnLockEnable = agent?.IsSsnLockEnable ?? false;
            }

            return Ok(result);
        }

        [HttpGet]
        public async Task<IActionResult> GetAll()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // A missing user gives a 400 with no body, while a non-empty Message from
            // CheckUserAdmin is returned as the 400 text.
            if (user == null)
                return BadRequest();

            var adminCheck = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(adminCheck.Message))
                return BadRequest(adminCheck.Message);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            // The query is only composed here; the group filter is added before DataTableQuery
            // executes it, and AsNoTracking keeps these read-only entities out of the change
            // tracker.
            var devices =
                _context.Devices
                    .Include(x => x.DeviceIdentifiers)
                    .Include(x => x.NetworkAdapters)
                    .Include(x => x.Agents)
                    .AsNoTracking()
                    .Select(x => x);

            if ((adminCheck != null || user != null) && (!adminCheck.IsAdmin && !adminCheck.IsPermitted))
            {
                var expression =
                    ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                // A null expression ends the request with a 200 and an empty body, not an empty
                // table.
                if (expression is null)
                {
                    return Ok();
                }
                else
                {
                    devices = devices.Where(expression);
                }
            }

            // Each Device entity is mapped to DeviceDto by the mapper after it is read, unlike the
            // ProjectTo path used for inactive devices.
            var result = await DataTableQuery.ExecuteAsync<Device, DeviceDto>(this, devices,
                x => _mapper.Map<DeviceDto>(x));

            return Ok(result);
        }

        /// <summary>
        /// Returns the registration data for a mobile device registration link,
        /// as long as the link has not expired
        /// </summary>
        [AllowAnonymous]
        [HttpGet("registerMobile/{parameter}")]
        public async Task<IActionResult> RegisterMobileDeviceWithLink(string parameter)
        {
            var uri = "";
            AppSettingsObjects appSettings = AppSettingsHelper.GetAppSettingsObject();
            string? ValvarelProxyUrl = appSettings.Valvarel.ProxyUrl;
            if (string.IsNullOrEmpty(ValvarelProxyUrl))
                uri = ValvarelWebHost.GetHostAndPort() + "/mobileClient/";
            else
            {
                string domain = "http";
                string port = ValvarelWebHost.GetValvarelHost(ValvarelProxyUrl) + ":" + ValvarelWebHost.GetValvarelPort(ValvarelProxyUrl);

                if (CertificatesHelper.IsHttpsEnable())
                    domain = "https";
                uri = domain + "://" + port + "/mobileClient/";
            }
            var link = uri + parameter;
            // The match is on the exact string, so any difference in scheme, host or port from the
            // stored link gives "No Link Created."
            var registerLink = await _context.MobileRegisterLinks.FirstOrDefaultAsync(x => x.Link.Equals(link));
            if (registerLink == null)
                return NotFound("No Link Created.");
            // ExpirationTime is compared with UtcNow, so it must be stored as UTC; a link whose
            // expiry equals the current time counts as expired.
            if (registerLink.ExpirationTime > DateTime.UtcNow)
            {
                // The response gives the secret key, the agent service host and port, and the
                // link's assigned group id as a string.
                return Ok(new
                {
                    secretKey = ValvarelWebHost.GetSecretKey(),
                    serverHostWithPort = ValvarelWebHost.GetAgentServiceHostAndPort(),
                    groupId = registerLink.AssignedGroupId.ToString()
                });
            }
            else
            {
                return NotFound("Link Expired or not equal");
            }

        }

        /// <summary>
        /// Return not connected more than 10 days devices
        /// </summary>

        [HttpGet("notConnectedMoreThan10Days")]
        public async Task<IActionResult> GetNotConnectedMoreThan10Days()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);
            var check = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(check.Message))
                return BadRequest(check.Message);

            // A device qualifies only if it has at least one agent and its LastSeenTime is
            // strictly earlier than ten days ago.
            var lastSeenTime = GeneralVariables.GetTenDaysAgo();
            var devices = _context.Devices
                .Include(x => x.Agents)
                .Where(x => x.LastSeenTime < lastSeenTime && x.Agents.Any())
                .AsNoTracking();

            if (!check.IsAdmin && !check.IsPermitted)
            {
                var expression =
                    ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                if (expression != null)
                {
                    devices = devices.Where(expression);
                }
                else
                {
                    // A non-admin with no group expression gets a filter that matches nothing, so
                    // the table comes back empty.
                    devices = devices.Where(x => false);
                }
            }


            // ProjectTo moves the DTO mapping into the SQL select, so DataTableQuery pages DTOs
            // directly and the identity lambda does no further mapping.
            var result = await DataTableQuery
                .ExecuteAsync(this,
                    devices.ProjectTo<DeviceNotConnectedMoreThan10DaysDto>(_mapper.ConfigurationProvider),
                    x => x);
            return Ok(result);
        }

        [HttpGet("lastConnections")]
        public async Task<IActionResult> GetLastConnections()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);
            var check = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(check.Message))
                return BadRequest(check.Message);

            var oneDayTime = GeneralVariables.GetOneDayAgo();
            var fourteenDaysTime = GeneralVariables.GetFourTeenDaysAgo();
            long Count;
            var deviceLastConnections = new List<DeviceLastConnectionDto>();

            // Devices are reached through agents and deduplicated, so a device with several agents
            // is counted once and a device with no agent is not counted.
            var devices =
                _context.Agents
                    .Include(x => x.Device)
                    .Select(x => x.Device)
                    .Distinct()
                    .AsNoTracking();

            if (!check.IsAdmin && !check.IsPermitted)
            {
                var expression =
                    ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                if (expression != null)
                {
                    devices = devices.Where(expression);
                }
                else
                {
                    devices = devices.Where(x => false);
                }
            }

            // The three buckets do not overlap: seen within one day, seen between fourteen days
            // and one day ago, and older than fourteen days. A device last seen three days ago
            // counts only in the second. Each bucket runs its own COUNT on the same filtered
            // query.
            Count = await devices.Where(x => x.LastSeenTime >= oneDayTime).CountAsync();
            deviceLastConnections.Add(new DeviceLastConnectionDto() { Type = DeviceLastConnectionType.OneDay, Count = Count });

            Count = await devices.Where(x => x.LastSeenTime >= fourteenDaysTime && x.LastSeenTime < oneDayTime)
                .CountAsync();
            deviceLastConnections.Add(new DeviceLastConnectionDto() { Type = DeviceLastConnectionType.FourteenDays, Count = Count });

            Count = await devices.Where(x => x.LastSeenTime < fourteenDaysTime).CountAsync();
            deviceLastConnections.Add(new DeviceLastConnectionDto()
            {
                Type = DeviceLastConnectionType.MoreThanFourteenDays,
                Count = Count
            });

            // The order follows the counts, not the bucket type. With OneDay=5, FourteenDays=12
            // and MoreThanFourteenDays=3, the result lists FourteenDays, OneDay,
            // MoreThanFourteenDays.
            deviceLastConnections = deviceLastConnections.OrderByDescending(x => x.Count).ToList();
            var result =
                await DataTableQuery.ExecuteAsync(this, deviceLastConnections, x => x);

            return Ok(result);
        }

        [HttpGet("operatingSystems")]
        public async Task<IActionResult> GetOperatingSystems()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            // Here the admin check runs before the page permission check, the reverse of the order
            // in the other actions.
            var check = await UserHelper.CheckUserAdmin(_context, user.Id);
            if (!string.IsNullOrEmpty(check.Message))
                return BadRequest(check.Message);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Devices);

            var devices = _context.Devices.AsNoTracking();

            if ((check != null || user != null) && (!check.IsAdmin && !check.IsPermitted))
            {
                var expression =
                    ExpressionHelper.DevicesCreateWhereExpressionForGroupId(_context, user.PermittedGroups.Select(x => x.GroupId), user?.Culture);

                if (expression != null)
                {
                    devices = devices.Where(expression);
                }
                else
                {
                    devices = devices.Where(x => false);
                }
            }
            // Null platform names are dropped after Distinct, which yields the same set, and the
            // names are returned as a plain list rather than through DataTableQuery.
            var Os = await devices.Select(x => x.PlatformName).Distinct().Where(x => x != null).ToListAsync();
            return Ok(Os);
        }
    }
}
