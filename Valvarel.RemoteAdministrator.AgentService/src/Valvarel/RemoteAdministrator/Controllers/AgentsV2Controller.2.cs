using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.Data;
using Valvarel.RemoteAdministrator.AgentService.Data;
using Valvarel.RemoteAdministrator.Models.DataContracts;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class AgentsV2Controller : Controller
    {
    }
}
