#region using

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

#endregion

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
///     文件上传白名单管理 控制器
/// </summary>
[Authorize]
[EnableRateLimiting("default")]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("api/files/whitelist")]
public class FileWhitelistController : Controller
{
}
