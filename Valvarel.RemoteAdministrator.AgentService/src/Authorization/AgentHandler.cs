/*
 * Grants AgentRequirement when the user's first role claim equals AgentRole from
 * AuthenticationHelper, which is the claim CstValidator adds through RoleClaimRetriever.
 */
using Valvarel.RemoteAdministrator.AgentService.Helpers;

using Microsoft.AspNetCore.Authorization;

using System.Security.Claims;
using System.Threading.Tasks;

using static Valvarel.RemoteAdministrator.AgentService.Helpers.AuthenticationHelper;

namespace Valvarel.RemoteAdministrator.AgentService.Authorization
{
    /// <summary>
    /// Class AgentHandler
    /// </summary>
    public class AgentHandler : AuthorizationHandler<AgentRequirement>
    {
        /// <summary>
        /// Makes a decision if authorization is allowed based on a specific requirement.
        /// </summary>
        /// <param name="context">The authorization context.</param>
        /// <param name="requirement">The requirement to evaluate.</param>
        /// <returns></returns>
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AgentRequirement requirement)
        {
            // If there is no role claim or the role differs, the handler neither succeeds nor
            // fails, so other handlers make the decision. Only the first role claim is compared,
            // so a later matching claim is not seen.
            if (context.User.HasClaim(c => c.Type == ClaimTypes.Role))
            {
                var role = context.User.FindFirst(c => c.Type == ClaimTypes.Role)?.Value;
                if (role == AgentRole)
                {
                    context.Succeed(requirement);
                }
            }
            return Task.CompletedTask;
        }
    }
}
