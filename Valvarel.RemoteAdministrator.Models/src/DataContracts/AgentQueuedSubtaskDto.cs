/*
 * Represents a subtask queued for an agent, built from either AgentSubtask or AgentSubtaskDto;
 * both constructors and AgentQueuedSubtaskProfile turn the string arguments into a parsed JSON
 * object through MapArguments.
 */
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;

namespace Valvarel.RemoteAdministrator.Models.DataContracts
{
    public class AgentQueuedSubtaskDto
    {
        public AgentQueuedSubtaskDto() { }
        public AgentQueuedSubtaskDto(AgentSubtask agentSubtask)
        {
            Id = agentSubtask.Id;
            Type = agentSubtask.Type;
            Arguments = MapArguments(agentSubtask.Arguments);
            IsScheduledTask = agentSubtask.IsScheduledTask;
        }

        public AgentQueuedSubtaskDto(AgentSubtaskDto agentSubtaskDto)
        {
            Id = agentSubtaskDto.Id;
            Type = agentSubtaskDto.Type;
            Arguments = MapArguments(agentSubtaskDto.Arguments);
            IsScheduledTask = agentSubtaskDto.IsScheduledTask;
        }
        public Guid Id { get; set; }
        public AgentTaskType Type { get; set; }
        public object Arguments { get; set; }
        public bool IsScheduledTask { get; set; }

        /// <summary>
        /// Null or empty input returns null without parsing; valid JSON comes back as Newtonsoft's
        /// untyped result, e.g. {"path":"x"} as a JObject, and text that fails to parse is caught
        /// and also gives null, so callers cannot tell bad JSON from no arguments.
        /// </summary>
        public static object MapArguments(string arguments)
        {
            try
            {
                return (!string.IsNullOrEmpty(arguments)) ? Newtonsoft.Json.JsonConvert.DeserializeObject(arguments) : null;
            }
            catch (Exception ex)
            {
                ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);
                return null;
            }
        }
    }
}
