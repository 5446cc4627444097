/*
 * Exposes two anonymous GET endpoints under api/Reachability/V1 that answer 200 with true, so a
 * client can probe whether the service responds. Both endpoints are hidden from API explorer
 * output.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    #region Class ReachabilityController

    /// <summary>
    /// Controller class for api method to check reachability by Client
    /// </summary>
    [Route("api/Reachability/V1")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReachabilityController : Controller
    {
        #region Methods

        /// <summary>
        /// Returns a value indicating whether the link is reachable.
        /// </summary>
        /// <returns></returns>
        [AllowAnonymous]
        [Route("check")]
        [HttpGet]
        public async Task<IActionResult> Check()
        {
            // The reply is constant, so a successful response only proves that the request reached
            // this controller.
            return Ok(true);
        }

        /// <summary>
        /// Returns a value indicating whether the agent-service is reachable.
        /// </summary>
        /// <returns></returns>
        [AllowAnonymous]
        [Route("check/agent-service")]
        [HttpGet]
        public async Task<IActionResult> CheckAgentService()
        {
            // Gives the same constant reply as Check, under check/agent-service.
            return Ok(true);
        }

        #endregion Methods
    }

    #endregion Class ReachabilityController
}
