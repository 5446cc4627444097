/*
 * Finds pending or queued subtasks for Android and iOS mobile agents, cancels scheduled ones that
 * have waited a minute or more, and sends a mobile push for the rest. It opens its own database
 * context from the host's connection string and does nothing when that string is empty. Each
 * subtask's changes are saved before the loop moves to the next.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Common.Core;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Extensions;
using weltaRel.ExceptionHandler;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class MobilePushChecker
    {
        /// <summary>
        /// The hourly pass awaits it to its end; every exception is caught inside.
        /// </summary>
        public static async Task CheckThereIsQueuedTaskToSend()
        {
            try
            {
                var connectionString = ValvarelWebHost.ConnectionString();
                if (string.IsNullOrEmpty(connectionString))
                {
                    return;
                }

                DbContextOptionsBuilder<ValvarelDbContext> optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
                optionsBuilder.UseCustomContextOptionBuilder(connectionString);
                using var dbContext = new ValvarelDbContext(optionsBuilder.Options);

                // Read whole before the loop, which queries and saves on the same connection
                // (PostgreSQL runs one command at a time on it).
                var agentSubtasks = (from agentTreeItem in dbContext.AgentSubtasks.Include(x => x.Agent).ThenInclude(x => x.Device)
                                     where (agentTreeItem.Agent.Type == AgentType.AndroidAntivirus || agentTreeItem.Agent.Type == AgentType.iOSMobileSecurity)
                                     && (agentTreeItem.State == AgentTaskState.Pending || agentTreeItem.State == AgentTaskState.Queued)
                                     select agentTreeItem).ToList();

                foreach (var agentTreeItem in agentSubtasks)
                {
                    var cancelled = false;

                    if (agentTreeItem.IsScheduledTask)
                    {
                        var creationDate = agentTreeItem.CreationTime;

                        // Example: a scheduled subtask created at 10:00:00 is cancelled by any run
                        // from 10:01:00 on. Unscheduled subtasks are never cancelled here.
                        if (DateTime.UtcNow >= creationDate.AddMinutes(1))
                        {
                            agentTreeItem.State = AgentTaskState.Cancelled;
                            agentTreeItem.CancelledTime = DateTime.UtcNow;
                            cancelled = true;
                        }
                    }

                    if (!cancelled)
                    {
                        // The push goes to the subtask's agent, whose Device was loaded by the
                        // Include above.
                        SendMobilePush.PushTask(dbContext, agentTreeItem.Agent);
                    }

                    // Saving inside the loop persists each cancellation, and any tracked changes
                    // made during PushTask, before the next item.
                    await dbContext.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                ex.GetExceptionMessage();
            }
        }

    }
}
