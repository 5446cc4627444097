/*
 * Records the outcome that is reported for a server task. Each action loads the task by id, sets
 * its status to Finished or Failed, sets its error message, and keeps error text in an entry keyed
 * "ServerTaskEntryException". That entry is created through ServerTaskHelper when it is missing.
 * All changes are written with one SaveChangesAsync per call, and a successful call returns
 * Ok(true), while an unknown task id returns NotFound.
 */
using AutoMapper;

using Valvarel.RemoteAdministrator.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using System;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers
{
    #region Class TasksController

    /// <summary>
    /// Controller class for api methods of server task
    /// </summary>
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TasksController : Controller
    {
        #region Fields

        /// <summary>
        /// Database context through which every action reads tasks and their entries and persists
        /// the changes.
        /// </summary>
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;

        #endregion Fields

        #region Constructor

        public TasksController(ValvarelDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Sets the error code of server task.
        /// </summary>
        /// <param name="serverTaskId">The server task identifier.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        [Route("{serverTaskId}/{error}/setServerTaskErrorCode")]
        public async Task<IActionResult> SetServerTaskErrorCode(Guid serverTaskId, string error)
        {
            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
            if (serverTask is null)
            {
                return NotFound();
            }

            // Only the first entry with this key for the task is read and updated.
            var serverTaskEntry = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.Key == "ServerTaskEntryException" && x.ServerTaskId == serverTask.Id);
            if (serverTaskEntry is null)
            {
                // An empty error or "0" means success; with no existing entry, the task is marked
                // Finished and no entry is created.
                if (string.IsNullOrEmpty(error) || error == "0")
                {
                    serverTask.Status = ServerTaskStatus.Finished;
                    await _context.SaveChangesAsync();
                    return Ok(true);
                }
                // The entry is created with a null value, filled in below, and only stored when
                // SaveChangesAsync runs.
                serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("ServerTaskEntryException", null, ServerTaskEntryType.StringType, serverTaskId);
                _context.ServerTaskEntries.Add(serverTaskEntry);
            }

            var value = serverTaskEntry.Value;
            if (string.IsNullOrEmpty(error) || error == "0")
            {
                // On success, an existing entry keeps its row but its text is cleared.
                value = string.Empty;
            }
            else if (string.IsNullOrEmpty(value))
            {
                value = "Error = " + error;
            }
            else
            {
                // Text before the first colon is kept as a prefix, and any later error text is
                // replaced. For example, "Setup: Error = 5" with error "7" becomes "Setup: Error =
                // 7". A value with no colon, such as "Error = 5", becomes "Error = 7".
                var valueSplit = value.Split(':');
                value = valueSplit.Length > 1 ? valueSplit[0] + ": Error = " + error : "Error = " + error;
            }

            serverTaskEntry.Value = value;
            // ErrorMessage receives the raw error code, so a success call stores "0" or the empty
            // string there.
            serverTask.Status = string.IsNullOrEmpty(error) || error == "0" ? ServerTaskStatus.Finished : ServerTaskStatus.Failed;
            serverTask.ErrorMessage = error;
            await _context.SaveChangesAsync();
            return Ok(true);
        }

        /// <summary>
        /// Sets the error code of server task "ProductNotInstalled".
        /// </summary>
        /// <param name="serverTaskId">The server task identifier.</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        [Route("{serverTaskId}/ProductNotInstalled/setServerTaskErrorCode")]
        public async Task<IActionResult> SetServerTaskErrorCodeProductNotInstalled(Guid serverTaskId)
        {
            var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
            if (serverTask is null)
            {
                return NotFound();
            }

            var serverTaskEntry = await _context.ServerTaskEntries.FirstOrDefaultAsync(x => x.Key == "ServerTaskEntryException" && x.ServerTaskId == serverTask.Id);
            if (serverTaskEntry is null)
            {
                serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("ServerTaskEntryException", null, ServerTaskEntryType.StringType, serverTaskId);
                _context.ServerTaskEntries.Add(serverTaskEntry);
            }
            // The fixed text overwrites any earlier entry value and is also used as the task's
            // ErrorMessage.
            var value = "Error = Product can't be installed";
            serverTaskEntry.Value = value;
            serverTask.Status = ServerTaskStatus.Failed;
            serverTask.ErrorMessage = value;

            await _context.SaveChangesAsync();
            return Ok(true);
        }

        /// <summary>
        /// Records the error of a remote installation task.
        /// </summary>
        /// <param name="serverTaskId">The server task identifier.</param>
        /// <param name="error">The error message.</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        [Route("{serverTaskId}/remoteInstallationTaskError")]
        public async Task<IActionResult> RemoteInstallationTaskError(Guid serverTaskId, [FromBody] string error)
        {
            // An empty id skips the lookup and the save, yet still returns Ok(true).
            if (serverTaskId != Guid.Empty)
            {
                var serverTask = await _context.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
                if (serverTask is null)
                {
                    return NotFound();
                }
                serverTask.Status = ServerTaskStatus.Failed;
                // The task is marked Failed even when the error text is null or empty.
                serverTask.ErrorMessage = error;
                if (!string.IsNullOrEmpty(error))
                {
                    // A new entry is added on each call that has error text; no existing entry is
                    // looked up here.
                    var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry("ServerTaskEntryException", error, ServerTaskEntryType.StringType, serverTaskId);
                    _context.ServerTaskEntries.Add(serverTaskEntry);
                }
                await _context.SaveChangesAsync();
            }
            return Ok(true);
        }

        #endregion Methods
    }

    #endregion Class TasksController
}
