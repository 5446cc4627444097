/*
 * Declares an API controller routed at api/linuxProcesses/blacklist that requires an authenticated
 * user, is hidden from API documentation and applies the rate-limit policy named default; its
 * constructor stores an injected database context and AutoMapper mapper.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers;

[Authorize]
[Route("api/linuxProcesses/blacklist")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class LinuxProcessBlacklistController : Controller
{
    private readonly ValvarelDbContext _context;
    private readonly IMapper _mapper;

    public LinuxProcessBlacklistController(ValvarelDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }
}
