/*
 * Carries a task type and its parameters as one unparsed string.
 */
namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    using Valvarel.RemoteAdministrator.Models;

    public class AgentTaskSubmissionDto
    {
        public AgentTaskType Type { get; set; }

        public string Parameters { get; set; }
    }
}
