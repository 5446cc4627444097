/*
 * Five named slots numbered 1–5, with 0 Undefined; each member has its own number.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum RedisDatabaseIndex
    {
        Undefined = 0,
        AgentSubTasksWithAgentId = 1,
        AgentInfoWithAgentId = 2,
        AgentUpdateWithUpdateUniqueId = 3,
        ThreatsWithHash = 4,
        VerificationCodes = 5,
    }
}
