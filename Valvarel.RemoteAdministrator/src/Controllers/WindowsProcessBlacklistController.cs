/*
 * Serves requests under api/windowsProcesses/blacklist. It holds a database context and an
 * AutoMapper instance, both supplied through dependency injection. Callers must be authenticated,
 * the controller is hidden from the API explorer, and requests go through the "default" rate-limit
 * policy.
 */
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common;
using Microsoft.Extensions.DependencyInjection;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Common.Core;

namespace Valvarel.RemoteAdministrator.Controllers
{
	[Authorize, Route("api/windowsProcesses/blacklist"), ApiExplorerSettings(IgnoreApi = true)]
	[EnableRateLimiting("default")]
	public class WindowsProcessBlacklistController : Controller
	{
		private readonly ValvarelDbContext _context;
		private readonly IMapper _mapper;

		/// <summary>
		/// Both dependencies are stored as given, for use by the controller's actions.
		/// </summary>
		public WindowsProcessBlacklistController(ValvarelDbContext context, IMapper mapper)
		{
			_context = context;
			_mapper = mapper;
		}
	}
}
