/*
 * Serves token-authenticated, rate-limited whitelist endpoints under api/urls/whitelist for
 * adding, reading, listing, updating, soft-deleting and restoring URL entries, and hides them from
 * the API explorer. Each action hands its input to _whitelist or _urlwhitelistService and wraps
 * the outcome in an Ok response. Add and get report failure by throwing BusinessException with
 * ErrorCode.CustomError instead of returning an error status. Update, restore and delete return
 * the service's boolean as it comes back.
 */
using Valvarel.RemoteAdministrator.Common.Caching;
using Valvarel.RemoteAdministrator.Common.Response;
using Valvarel.RemoteAdministrator.Common.Services;
using Valvarel.RemoteAdministrator.Common.Utilities;
using Valvarel.RemoteAdministrator.Models.EF;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using RemoteAdministratorSystem.Api.Models.Request;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using static Valvarel.RemoteAdministrator.Common.CacheKeysCore;
using Valvarel.RemoteAdministrator.Common.Statics;
using Valvarel.RemoteAdministrator.Models.Dtos;
using Valvarel.RemoteAdministrator.Common.Resources;
using Valvarel.RemoteAdministrator.Common.Attributes;
using Valvarel.RemoteAdministrator.Common.Interfaces;
using static Valvarel.RemoteAdministrator.Common.Configer.AppConfig;
using Newtonsoft.Json.Linq;
using AutoMapper;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Valvarel.RemoteAdministrator.Common.Cryptography;


namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// URL白名单管理接口（需要Token认证）
    /// </summary>
    [Authorize]
    [Route("api/urls/whitelist")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public partial class UrlWhitelistController : Controller
    {

        /// <summary>
        /// 添加URL到白名单
        /// </summary>
        /// <remarks>
        /// 请求参数示例：
        /// {
        ///     "UrlPattern": "/api/products",
        ///     "Scope": "product:read",
        ///     "Description": "产品查询接口"
        /// }
        /// </remarks>
        [HttpPost]
        public async Task<IActionResult> AddUrl([FromBody] UrlWhitelistDto dto)
        {
            // 从 Token 中获取操作人
            dto.Operator= User.Identity.Name == null? dto.Operator: User.Identity.Name;

            // The operator was set just above from the token's user name, and the body's value is
            // kept only when the identity has no name.
            var result = await _whitelist.AddAsync(dto);

            if (!result)
            {
                // Any false result from AddAsync is reported with this message, so every refusal
                // reads as a duplicate pattern.
                throw new BusinessException(ErrorCode.CustomError, "添加失败，URL模式已存在");
            }
            // Success is always true here, because a false result has already thrown.
            return Ok(new { Success = result });
        }

        /// <summary>
        /// 获取URL详情
        /// </summary>
        /// <remarks>
        /// 示例：/api/urls/123
        /// </remarks>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetUrl(int id)
        {
            var data = await _urlwhitelistService.GetGenericModelByIdNoSoftDeletionAsync(id);

            // A missing record becomes a BusinessException rather than a NotFound result, so
            // clients see the same error shape as other business failures.
            if (data == null)
            {
                throw new BusinessException(ErrorCode.CustomError, "查询的数据不存在");
            }

            return Ok(data);
        }

        /// <summary>
        /// 获取白名单列表
        /// </summary>
        /// <remarks>
        /// 示例：/api/urls?pageIndex=1&pageSize=10&applicationName=MyApp
        /// </remarks>
        [HttpPost("getlist")]
        public async Task<IActionResult> GetUrls(WhitelistQueryDto queryDto)
        {
            // The paging and filter values in queryDto go to the service unchanged, and its
            // pagination result is serialized as it stands.
            var paginationResult = await _whitelist.GetPagedListAsync(queryDto);

            return Ok(paginationResult);
        }

        /// <summary>
        /// 更新白名单配置
        /// </summary>
        /// <remarks>
        /// 请求参数示例：
        /// {
        ///     "UrlPattern": "/api/products-updated",
        ///     "Scope": "product:write", 
        ///     "Description": "更新后的描述"
        /// }
        /// </remarks>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateUrl(int id, [FromBody] UpdateWhitelistRequest request)
        {
            var result = await _whitelist.UpdateAsync(request.dto);

            // Unlike AddUrl, a false result is not turned into an exception, so the caller must
            // check Success.
            return Ok(new { Success = result });
        }

        /// <summary>
        /// 批量恢复URL
        /// </summary>
        [HttpPatch("restore")]
        public async Task<IActionResult> RestoreUrls([FromBody] List<int> ids)
        {
            var result = await _whitelist.BatchRecoveryAsync(ids);

            // RestoredCount is the length of the submitted list, not a count from the service, so
            // [4, 4, 7] reports 3.
            return Ok(new { Success = result, RestoredCount = ids.Count });
        }

        /// <summary>
        /// 批量删除URL
        /// </summary>
        /// <remarks>
        /// 请求参数：[1, 2, 3]
        /// </remarks>
        [HttpDelete]
        public async Task<IActionResult> DeleteUrls([FromBody] List<int> ids)
        {
            var result = await _whitelist.BatchSoftDeleteAsync(ids);

            // DeletedCount likewise echoes the number of ids sent, whatever BatchSoftDeleteAsync
            // actually changed.
            return Ok(new { Success = result, DeletedCount = ids.Count });
        }
    }
}
