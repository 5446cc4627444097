/*
 * Gives MVC controllers helpers to load the signed-in user from the database, to return 422
 * Unprocessable Entity results, and to read the client address from the X-Real-IP header or else
 * from the connection. The two result classes set status 422 on an object result and on a bare
 * status result, and the UnprocessableEntity extensions only construct them. The IP helpers return
 * the address either as text or as an unsigned 32-bit value held in a long.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.EntityFrameworkCore
{
    public class UnprocessableEntityObjectResult : ObjectResult
    {
        public UnprocessableEntityObjectResult(object value) : base(value)
        {
            StatusCode = StatusCodes.Status422UnprocessableEntity;
        }
    }
    
    public class UnprocessableEntityResult : StatusCodeResult
    {
        public UnprocessableEntityResult() : base(StatusCodes.Status422UnprocessableEntity)
        {
        }
    }

    public static class ControllerExtensions
    {
        /// <summary>
        /// 根据Http上下文获取登录用户信息
        /// </summary>
        /// <returns>用户信息</returns>
        public static async Task<User> FindAuthenticatedUserAsync(this Controller controller, ValvarelDbContext dbContext)
        {
            // Null is returned at every failure point: no authenticated identity, no usable
            // account name, no matching user, or a user that is disabled for login, inactive or
            // deleted.
            if (controller.User != null && controller.User.Identity != null && controller.User.Identity.IsAuthenticated)
            {
                var accountName = controller.User.Identity.Name;
                // 单点登录时 名称为ID
                if (string.IsNullOrEmpty(accountName))
                {
                    // When the identity has no name, the value of the first name-identifier claim
                    // serves as the account name instead.
                    accountName = controller.User.Claims.FirstOrDefault(x=> x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                }

                if (string.IsNullOrEmpty(accountName))
                {
                    return await Task.FromResult<User>(null);
                }

                // PermittedGroups is loaded with the user, each with its group, so callers can check
                // group permissions without another query.
                var user = await dbContext.Users.Include(x => x.PermittedGroups).ThenInclude(x => x.Group).FirstOrDefaultAsync(x => x.Name == accountName);

                if (user is null|| !user.IsLoginEnable || !user.IsActive || user.IsDeleted)
                {
                    return await Task.FromResult<User>(null);
                }
                return user;

            }
            return await Task.FromResult<User>(null);
        }

        /// <summary>
        /// 实体验证错误时
        /// </summary>
        public static UnprocessableEntityResult UnprocessableEntity(this Controller controller)
        {
            return new UnprocessableEntityResult();
        }

        public static UnprocessableEntityObjectResult UnprocessableEntity(this Controller controller, object value)
        {
            return new UnprocessableEntityObjectResult(value);
        }

        /// <summary>
        /// 获取真实的请求IP
        /// </summary>
        public static string GetRemoteIPAddress(this Controller controller)
        {
            var ip = controller.Request.Headers["X-Real-IP"];
            // When the header is absent or empty, the connection address is used with IPv4-mapped
            // forms reduced to plain IPv4; otherwise the header text is returned unchanged.
            if (string.IsNullOrEmpty(ip))
            {
                return controller.Request.HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString();
            }
            else
            {
                return ip;
            }
        }

        /// <summary>
        /// 获取真实的请求IP
        /// </summary>
        public static long? GetRemoteIpAddressInt(this Controller controller)
        {
            var ip = controller.Request.Headers["X-Real-IP"];
            long? ret = null;
            if (string.IsNullOrEmpty(ip))
            {
                ret = BitConverter.ToUInt32(controller.Request.HttpContext.Connection.RemoteIpAddress.MapToIPv4().GetAddressBytes().Reverse().ToArray());
            }
            else
            {
                // A header value that does not parse as an IP address leaves the result null.
                if (System.Net.IPAddress.TryParse(ip, out var address))
                {
                    ret = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray());
                }
            }
            return ret;
        }

    }
}
