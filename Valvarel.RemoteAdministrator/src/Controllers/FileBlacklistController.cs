using AutoMapper;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using Microsoft.AspNetCore.RateLimiting;

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
/// Контроллер чёрного списка файлов.
/// </summary>
/// <remarks>
/// Использует `ValvarelDbContext` для доступа к данным.
/// 
/// <para>Маршруты:</para>
/// Все маршруты находятся под префиксом `api/files/blacklist`.
/// </remarks>
[Authorize]
[Route("api/files/blacklist")]
[ApiExplorerSettings(IgnoreApi = true)]
[EnableRateLimiting("default")]
public class FileBlacklistController : Controller
{
    /// <summary>
    /// The controller keeps no data of its own; every blacklist action is expected to read and
    /// write through this injected context rather than opening another.
    /// </summary>
    private readonly ValvarelDbContext _context;
    /// <summary>
    /// Used to convert between database entities and the models returned to signed-in callers, so
    /// entities are not exposed directly.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Конструктор контроллера.
    /// </summary>
    /// <param name="context">Контекст базы данных.</param>
    /// <param name="mapper">Маппер для преобразования моделей.</param>
    public FileBlacklistController(ValvarelDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }
}
