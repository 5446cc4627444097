/*
 * Carries an application name and a command string as one request.
 */
namespace Valvarel.RemoteAdministrator.AgentService.Models.DataContracts
{
    public class CLLogsRequest
    {

        public string Application { get; set; }
        public string Command { get; set; }
    }
}
