using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.AgentService.Helpers;
using Valvarel.RemoteAdministrator.AgentService.Models.DataContracts;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Helpers;

namespace Valvarel.RemoteAdministrator.AgentService.Updater
{
    /// <summary>
    /// Update checks of the agents against the Updates table (the packages the console keeps on
    /// its update channel): database updates for the desktop and mobile agents, program updates
    /// queued as Update tasks.
    /// </summary>
    public class ValvarelUpdater
    {
        /// <summary>
        /// The database updates newer than the agent's database version (GmsVersion) for its agent
        /// type, operating system and architecture, oldest first; null when the agent or the
        /// request is missing.
        /// </summary>
        public async Task<UpdateCheckResponseDto> CheckUpdate(ValvarelDbContext context, Guid agentId, CheckUpdateV2Dto checkUpdateDto)
        {
            var agent = await context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null || checkUpdateDto == null)
                return null;

            var updates = (await FindUpdatesAsync(context, checkUpdateDto.AppType, checkUpdateDto.OperatingSystem, checkUpdateDto.Architecture, checkUpdateDto.UpdateChannel, UpdateType.Database))
                .Where(x => x.Version > checkUpdateDto.GmsVersion).ToList();
            var latest = updates.LastOrDefault();

            var response = new UpdateCheckResponseDto
            {
                ApiVersion = checkUpdateDto.ApiVersion,
                DatabaseVersion = latest?.Version ?? checkUpdateDto.GmsVersion,
                DatabaseDate = latest?.DefinitionTime?.Ticks ?? 0,
                IsLicenseValid = agent.IsHaveLicense,
                AttachmentId = latest?.AttachmentId ?? Guid.Empty,
                ClearCSNCache = updates.Any(x => x.ClearCSNCache),
                Language = checkUpdateDto.Language
            };
            response.DatabaseVersions.AddRange(updates.Select(x => new UpdateVersionDto(x)));
            return response;
        }

        /// <summary>
        /// The newest database update for a mobile agent's platform; null when there is none.
        /// </summary>
        public async Task<MobileUpdateDatabase> CheckUpdateForMobile(ValvarelDbContext context, Guid agentId, CheckUpdateV2Dto checkUpdateDto)
        {
            var agent = await context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent == null || checkUpdateDto == null)
                return null;

            var latest = (await FindUpdatesAsync(context, checkUpdateDto.AppType, checkUpdateDto.OperatingSystem, checkUpdateDto.Architecture, checkUpdateDto.UpdateChannel, UpdateType.Database)).LastOrDefault();
            if (latest == null)
                return null;

            return new MobileUpdateDatabase { DatabaseVersion = latest.Version, AttachmentId = latest.AttachmentId, UpdateId = latest.Id };
        }

        /// <summary>
        /// Queues an Update task for the agent when the service's update channel holds a program
        /// update newer than the agent's version and no Update subtask of the agent is still
        /// queued or running.
        /// </summary>
        public async Task CheckUpdateForAgent(Guid agentId)
        {
            var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
            builder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
            using var context = new ValvarelDbContext(builder.Options, null);

            var agent = await context.Agents.Include(x => x.Device).FirstOrDefaultAsync(x => x.Id == agentId);
            if (agent?.Device == null)
                return;

            var operatingSystem = Valvarel.RemoteAdministrator.Diagnostics.PlatformInfo.GetOperatingSystem(agent.Device.PlatformType, agent.Device.PlatformVersion);
            var latest = (await FindUpdatesAsync(context, agent.Type, operatingSystem, agent.Device.Architecture, ValvarelWebHost.UpdateChannelType(), UpdateType.System)).LastOrDefault();
            if (latest == null || latest.Version <= DevicesModelHelper.GetAgentVersion(agent))
                return;

            var pending = await context.AgentSubtasks.AnyAsync(x => x.AgentId == agentId && x.Type == AgentTaskType.Update
                && (x.State == AgentTaskState.Queued || x.State == AgentTaskState.Started));
            if (pending)
                return;

            var now = DateTime.UtcNow;
            var arguments = latest.Id.ToString();
            var task = new AgentTask { Id = Guid.NewGuid(), Type = AgentTaskType.Update, Arguments = arguments, CreationTime = now, ModificationTime = now, Subtasks = new List<AgentSubtask>() };
            var subtask = new AgentSubtask { Id = Guid.NewGuid(), AgentId = agentId, TaskId = task.Id, Type = AgentTaskType.Update, Arguments = arguments, State = AgentTaskState.Queued, QueuedTime = now, CreationTime = now, ModificationTime = now };
            task.Subtasks.Add(subtask);
            context.AgentTasks.Add(task);
            await context.SaveChangesAsync();

            if (ValvarelWebHost.IsRedisInUse())
                RedisHelper.SetAgentSubTaskWithAgentId(agentId, subtask);
        }

        /// <summary>
        /// Undeleted updates of the given type on the channel whose flags cover the agent type,
        /// operating system and architecture, by version.
        /// </summary>
        private static async Task<List<Update>> FindUpdatesAsync(ValvarelDbContext context, AgentType agentType, ValvarelOperatingSystem operatingSystem, DeviceArchitecture architecture, UpdateChannel channel, UpdateType updateType)
        {
            var appTypeFlag = Flag(() => agentType.GetAppTypeFlag());
            var operatingSystemFlag = Flag(() => operatingSystem.GetValvarelOperatingSystemFlag());
            var architectureFlag = Flag(() => architecture.GetArchitectureFlag());

            var updates = await context.Updates
                .Where(x => !x.IsDeleted && x.Channel == channel && x.UpdateType == updateType)
                .OrderBy(x => x.Version)
                .ToListAsync();

            return updates.Where(x => x.AgentType.HasFlag(appTypeFlag) && x.OperatingSystem.HasFlag(operatingSystemFlag) && x.Architecture.HasFlag(architectureFlag)).ToList();
        }

        // A value the flag mappings do not know narrows nothing (Undefined).
        private static T Flag<T>(Func<T> map) where T : struct, Enum
        {
            try { return map(); }
            catch (ArgumentOutOfRangeException) { return default; }
        }
    }
}
