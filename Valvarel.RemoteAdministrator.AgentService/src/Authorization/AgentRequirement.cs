using Microsoft.AspNetCore.Authorization;

namespace Valvarel.RemoteAdministrator.AgentService.Authorization
{
    /// <summary>
    /// class AgentRequirement
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.Authorization.IAuthorizationRequirement" />
    public class AgentRequirement : IAuthorizationRequirement
    {
    }
}
