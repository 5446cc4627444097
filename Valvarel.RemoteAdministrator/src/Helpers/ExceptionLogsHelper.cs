/*
 * Exports all stored exception logs for one server task into a zip archive and records the task's
 * progress on its row. The logs are read in pages of 1000, and each page is written with the
 * license key as a JSON file in a folder named after the task. That folder is then zipped beside
 * itself and deleted, and the task is renamed with .zip and marked Finished. Any exception marks
 * it Failed with a localized message.
 */
using System.IO.Compression;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.EntityFrameworkCore;
using Enum = System.Enum;
using Newtonsoft.Json;
using Exception = System.Exception;
using Language = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers;

public class ExceptionLogsHelper {
    public static async Task CreateLog(Guid serverTaskId, Language culture) {
        var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
        builder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
        // Builds its own context from the connection string, so the caller supplies only the task
        // id and culture.
        using var dbContext = new ValvarelDbContext(builder.Options, null);

        // Declared outside the try so the catch block can mark the task Failed; it stays null if
        // the lookup itself throws, and then nothing is recorded.
        ServerTask? serverTask = null;

        try {
            serverTask = await dbContext.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
            // An unknown id ends the call silently, with no status written.
            if (serverTask == null) {
                return;
            }

            serverTask.Status = ServerTaskStatus.Started;

            await dbContext.SaveChangesAsync();

            var license = await dbContext.Licenses.FirstOrDefaultAsync();

            var skip = 0;
            var take = 1000;
            var ordinal = 0;
            var folderPath = Path.Combine(ValvarelWebHost.GetReportsPathUnderAppData(), serverTask.Name);

            if (!Directory.Exists(folderPath)) {
                Directory.CreateDirectory(folderPath);
            }

            // Ordering by Id keeps Skip/Take paging stable: with 2500 logs the loop writes
            // RemoteLogs1 to RemoteLogs3 holding 1000, 1000 and 500 entries, then the fourth query
            // is empty and breaks.
            while (true) {
                var exceptionLogs = await dbContext.ExceptionLogs
                    .AsNoTracking()
                    .OrderBy(x => x.Id)
                    .Skip(skip)
                    .Take(take)
                    .ToListAsync();

                if (!exceptionLogs.Any()) {
                    break;
                }

                skip += take;

                var exceptionLogPayload = new ExceptionLogViaLicenseKey {
                    ExceptionLogs = exceptionLogs,
                    LicenseKey = license?.LicenseKey
                };

                var serializeObject = JsonConvert.SerializeObject(exceptionLogPayload);
                var filePath = Path.Combine(folderPath, $"RemoteLogs{++ordinal}.CMR");

                await using var streamWriter = new StreamWriter(filePath, true);
                streamWriter.WriteLine(serializeObject);
            }

            var targetPath = folderPath + ".zip";

            // With includeBaseDirectory set to true, the folder itself becomes the root entry
            // inside the archive.
            ZipFile.CreateFromDirectory(folderPath, targetPath, CompressionLevel.Fastest, true);
            Directory.Delete(folderPath, true);

            serverTask.Name += ".zip";
            serverTask.Status = ServerTaskStatus.Finished;

            await dbContext.SaveChangesAsync();
        }
        catch (Exception exception) {
            if (serverTask == null) {
                return;
            }

            serverTask.Status = ServerTaskStatus.Failed;
            serverTask.ErrorMessage = ExceptionHandler.GetExceptionMessage(exception, culture);

            await dbContext.SaveChangesAsync();
        }
    }
}
