/*
 * Answers anonymous reachability probes. Both GET routes under api/Reachability/V1 skip
 * authorization and return true without using any service or data, though they still fall under
 * the default rate-limiting policy.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    [Route("api/Reachability/V1")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class ReachabilityController : Controller
    {
        [AllowAnonymous]
        [Route("check")]
        [HttpGet]
        public async Task<IActionResult> Check()
        {
            // A 200 with true only shows that the app is receiving and routing requests; nothing
            // else is checked.
            return Ok(true);
        }

        [AllowAnonymous]
        [Route("check/remote-admin")]
        [HttpGet]
        public async Task<IActionResult> CheckRemoteAdmin()
        {
            // Same response as check, on a separate route for remote-admin probes.
            return Ok(true);
        }

    }
}
