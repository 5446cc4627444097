/*
 * An empty marker requirement; AgentHandler decides whether a caller meets it.
 */
using Microsoft.AspNetCore.Authorization;

namespace Valvarel.RemoteAdministrator.Authorization
{
	public class AgentRequirement : IAuthorizationRequirement
	{
	}
}
