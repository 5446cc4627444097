/*
 * Grants AgentRequirement only when the caller's first Role claim equals
 * AuthenticationHelper.AgentRole. On any other result it neither succeeds nor fails, so other
 * handlers can still decide.
 */
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Controllers;

namespace Valvarel.RemoteAdministrator.Authorization
{
	public class AgentHandler : AuthorizationHandler<AgentRequirement>
	{
		protected override Task HandleRequirementAsync(
			AuthorizationHandlerContext context,
			AgentRequirement requirement)
		{
			if (context.User.HasClaim(c => c.Type == System.Security.Claims.ClaimTypes.Role))
			{
				// Only the first Role claim is read, so a user whose first role claim differs does
				// not pass even if a later one matches.
				var roleType = context.User.FindFirst(c => c.Type == System.Security.Claims.ClaimTypes.Role).Value;
				if (roleType == AuthenticationHelper.AgentRole)
				{
					context.Succeed(requirement);
				}
			}

			return Task.CompletedTask;
		}
	}
}
