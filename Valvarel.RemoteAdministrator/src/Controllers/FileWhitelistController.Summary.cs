#region using

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

#endregion

namespace Valvarel.RemoteAdministrator.Controllers;

/// <summary>
///     文件上传白名单管理 控制器
/// </summary>
public partial class FileWhitelistController : Controller
{
}
