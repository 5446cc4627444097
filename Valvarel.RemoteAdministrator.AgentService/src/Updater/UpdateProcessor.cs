/*
 * Keeps a process-wide list of update entries keyed by Id, guarded by one lock, so callers can
 * mark an id as in progress, record failure or success on it, ask whether it is still present and
 * remove it. Entries must be added before SetFailed or SetSuccess, which quietly do nothing for an
 * id not in the list.
 */
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.AgentService.Updater
{
    public class UpdateProcessor
    {
        /// <summary>
        /// Static, so all callers share one list; each method here reads or changes it under
        /// _updateProcessLock.
        /// </summary>
        public static List<UpdateProcessEntry> Attachments { get; set; } = [];

        private static readonly object _updateProcessLock = new();

        public static void AddToInProgress(UpdateProcessEntry updateProcessEntry)
        {
            lock (_updateProcessLock)
            {
                // Duplicate ids are ignored: the first entry added for an id stays, along with its
                // state, and a later one is dropped.
                if(Attachments.All(x => x.Id != updateProcessEntry.Id))
                {
                    Attachments.Add(updateProcessEntry);
                }
            }
        }

        public static void AddToInProgress(Guid id)
        {
            lock (_updateProcessLock)
            {
                if(Attachments.All(x => x.Id != id))
                {
                    Attachments.Add(new UpdateProcessEntry(id, false, ""));
                }
            }
        }

        public static void RemoveFromInProgress(Guid id)
        {
            lock (_updateProcessLock)
            {
                var entry = Attachments.FirstOrDefault(x => x.Id == id);
                if (entry != null)
                {
                    Attachments.Remove(entry);
                }
            }
        }

        /// <summary>
        /// True from AddToInProgress until RemoveFromInProgress, regardless of whether the entry
        /// was marked failed.
        /// </summary>
        public static bool IsInProgress(Guid id)
        {
            lock (_updateProcessLock)
            {
                return Attachments.Any(x => x.Id == id);
            }
        }

        public static void SetFailed(Guid id, string failMessage)
        {
            lock (_updateProcessLock)
            {
                var entry = Attachments.FirstOrDefault(x => x.Id == id);
                if (entry != null)
                {
                    entry.IsFailed = true;
                    entry.Message = failMessage;
                }
            }
        }

        public static void SetSuccess(Guid id)
        {
            lock (_updateProcessLock)
            {
                var entry = Attachments.FirstOrDefault(x => x.Id == id);
                if (entry != null)
                {
                    entry.IsFailed = false;
                    entry.Message = string.Empty;
                }
            }
        }
    }
}
