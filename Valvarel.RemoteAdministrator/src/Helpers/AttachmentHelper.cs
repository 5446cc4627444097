/*
 * Deletes stored attachment files, each named by its Guid under the update folder. A static
 * semaphore shared by every instance lets only one caller delete at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class AttachmentHelper
    {
        public static SemaphoreSlim _semaphoreSlim = new(1);
        public async Task Delete(List<Guid> attachmentIds)
        {
            await _semaphoreSlim.WaitAsync();
            foreach (var attachmentId in attachmentIds)
            {
                // A failing delete is swallowed, so the remaining ids are still processed.
                try
                {
                    string path = Path.GetFullPath(Path.Combine(ValvarelWebHost.UpdatePath(), attachmentId.ToString()));
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch { }
            }
            Thread.Sleep(1000);
            _semaphoreSlim.Release();
        }
    }
}
