/*
 * Keeps a process-wide, in-memory registry of installer downloads so they can be found by server
 * task id, installer id or numeric task id. Every member is static and works on one shared list.
 * Entries are added with AddInstaller and stay until RemoveInstaller drops them.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class InstallerCancellationHelper
    {
        private static readonly List<DownloadInstallerFromCloud> _downloadInstallers = [];

        public static void AddInstaller(Guid serverTaskId, Guid installerId, bool isCancelled = false, long taskId = 0)
        {
            _downloadInstallers.Add(new DownloadInstallerFromCloud
            {
                InstallerId = installerId,
                ServerTaskId = serverTaskId,
                IsCancelled = isCancelled,
                TaskId = taskId
            });
        }

        public static DownloadInstallerFromCloud? GetInstaller(Guid serverTaskId, Guid installerId, bool isCancelled = false)
        {
            // With an empty server task id, any non-cancelled entry for the installer matches;
            // otherwise the server task id must match as well. In both cases the earliest added
            // match is returned, or null if none matches.
            if (serverTaskId == Guid.Empty)
            {
                return _downloadInstallers.FirstOrDefault(x => x.InstallerId == installerId && !x.IsCancelled);
            }

            return _downloadInstallers.FirstOrDefault(x => x.InstallerId == installerId && !x.IsCancelled && x.ServerTaskId == serverTaskId);
        }

        public static DownloadInstallerFromCloud? GetInstallerViaTaskId(long taskId)
        {
            // Cancellation is not checked here. Entries added without a task id store 0, so asking
            // for 0 returns the first such entry.
            return _downloadInstallers.FirstOrDefault(x => x.TaskId == taskId);
        }

        public static void RemoveInstaller(Guid serverTaskId, Guid installerId, DownloadInstallerFromCloud? downloadInstaller = null)
        {
            // Without an instance, every entry carrying both ids is removed, cancelled or not.
            // With an instance, only the first entry equal to it is removed.
            if (downloadInstaller == null)
            {
                _downloadInstallers.RemoveAll(x => x.InstallerId == installerId && x.ServerTaskId == serverTaskId);
            }
            else
            {
                _downloadInstallers.Remove(downloadInstaller);
            }
        }
    }
}
