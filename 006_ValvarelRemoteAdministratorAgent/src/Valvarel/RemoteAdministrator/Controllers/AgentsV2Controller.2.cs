using Microsoft.AspNetCore.Mvc;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Route("api/Agents/V2")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class AgentsV2Controller : Controller
    {
    }
}
