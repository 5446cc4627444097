/*
 * Declares an authenticated, rate-limited controller at api/urls/blacklist, hidden from API
 * explorer output, which receives a database context and object mapper through constructor
 * injection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Common;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Requests must pass authorization and the "default" rate-limit policy before reaching any
    /// action.
    /// </summary>
    [Authorize]
    [Route("api/urls/blacklist")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class UrlBlacklistController : Controller
    {
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;

        /// <summary>
        /// The ASP.NET Core service container supplies both dependencies when it creates the
        /// controller.
        /// </summary>
        public UrlBlacklistController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }
    }
}
