/*
 * Grants ApiAuthRequirement only when the caller's first Role claim equals
 * AuthenticationHelper.ApiRole. When it does not match, the handler returns without calling Fail.
 */
using Microsoft.AspNetCore.Authorization;
using Valvarel.RemoteAdministrator.Controllers;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Authorization
{
	public class ApiAuthHandler : AuthorizationHandler<ApiAuthRequirement>
	{
		protected override Task HandleRequirementAsync(
			AuthorizationHandlerContext context,
			ApiAuthRequirement requirement)
		{
			if (context.User.HasClaim(c => c.Type == System.Security.Claims.ClaimTypes.Role))
			{
				// Only the first Role claim is compared, so a later matching role claim is
				// ignored.
				var roleType = context.User.FindFirst(c => c.Type == System.Security.Claims.ClaimTypes.Role).Value;
				if (roleType == AuthenticationHelper.ApiRole)
				{
					context.Succeed(requirement);
				}
			}

			return Task.CompletedTask;
		}
	}
}
