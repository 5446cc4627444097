/*
 * Runs three background jobs over the application's working directory and its SQL Server database,
 * recording results on a ServerTask row matched by id. SystemBackup copies top-level files, the
 * runtimes folder and chosen wwwroot subfolders into a staging folder, zips it under the system
 * backup path and deletes the staging copy. Backup writes a .bak with BACKUP DATABASE, bundles it
 * through BackupCollection into a zip and removes the intermediate files. Restore unpacks an
 * uploaded archive into the working directory, keeping the upload and the runtimes folder aside as
 * "_" copies so its catch block can put them back. The jobs build their own DbContext and write
 * Finished or Failed from the outcome of their main step.
 */
using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Language = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Holds only static members, so callers run the jobs without creating an instance.
    /// </summary>
    public class DatabaseHelper
    {
        #region System Backup

        /// <summary>
        /// Http isteklerinde yapilan sunucu ayarlarinin yedeklemesi
        /// </summary>
        public async static Task SystemBackup(string backupName, Guid serverTaskId, string? culture = null)
        {
            // With no connection string configured, nothing is done and no task status is written.
            var connectionString = ValvarelWebHost.ConnectionString();
            if (string.IsNullOrEmpty(connectionString))
                return;

            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(connectionString);
            using (var db = new ValvarelDbContext(optionsBuilder.Options, null))
            {
                // The task is read here only to stop before any copying when serverTaskId matches
                // no row; this context is disposed right after, and a second one reads the task
                // again once the files are staged.
                var serverTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskId);
                if (serverTask is null)
                    return;

            }

            /* İşlem çalışma dizininin yedeklenmesi */
            var workingDirectory = ValvarelWebHost.WorkingDirectory();
            // These returns happen before any status is written, so a missing working directory,
            // an empty id or an empty backupName leaves the task as it was.
            if (string.IsNullOrEmpty(workingDirectory) || serverTaskId == Guid.Empty || string.IsNullOrEmpty(backupName))
                return;
            if (!Directory.Exists(workingDirectory))
                return;

            // Staging folder and archive share the task id: the folder is "<id>-folder" and the
            // archive "<id>.zip", both in the system backup path.
            var stagingFolderName = serverTaskId.ToString() + "-folder";

            // CreateDirectory also succeeds when the folder already exists, so leftovers from an
            // earlier run with the same id remain in it.
            DirectoryInfo uniquePathDir = Directory.CreateDirectory(Path.Combine(ValvarelWebHost.GetSystemBackupPath(), stagingFolderName));
            var enumerableWorkingDirectory = Directory.EnumerateFileSystemEntries(workingDirectory);

            foreach (var item in enumerableWorkingDirectory)
            {
                // File.Copy does not overwrite, so a same-named file already in the staging folder
                // throws; this loop runs outside the try below, so the task status is then not
                // updated.
                if (File.Exists(item))
                {
                    string fileName = Path.GetFileName(item);
                    if (string.IsNullOrEmpty(fileName))
                        continue;
                    File.Copy(item, Path.Combine(uniquePathDir.FullName, fileName));
                }
                else
                {
                    /* Varsa runtimes klasorunun yedeklenmesi */
                    string workingDir = Path.GetFileName(item);
                    if (string.IsNullOrEmpty(workingDir))
                        continue;
                    // Name checks are ordinal and case-sensitive: "Runtimes" would not match, and
                    // any other folder of the working directory is left out of the backup.
                    if (workingDir.Equals("runtimes"))
                    {
                        DirectoryInfo runtimesDir = Directory.CreateDirectory(Path.Combine(uniquePathDir.ToString(), workingDir));
                        CopyDirectory(item, runtimesDir.FullName, true);
                    }
                    /* Eklenti dizininin yedeklenmesi */
                    if (workingDir.Equals("wwwroot"))
                    {
                        // Only the wwwroot folder itself is created in the staging copy; what goes
                        // into it is decided by the names checked below.
                        DirectoryInfo installerTableDir = Directory.CreateDirectory(Path.Combine(uniquePathDir.FullName, workingDir));
                        var wwwrootEntries = Directory.EnumerateFileSystemEntries(item);

                        foreach (var wwwrootEntry in wwwrootEntries)
                        {
                            // Files directly in wwwroot are skipped; only subfolders named exactly
                            // chomarapi, Interface, RemoteIcon or reportTemplates are copied with
                            // their whole trees.
                            if (!File.Exists(wwwrootEntry))
                            {
                                workingDir = Path.GetFileName(wwwrootEntry);
                                if (workingDir.Equals("chomarapi") || workingDir.Equals("Interface") || workingDir.Equals("RemoteIcon") || workingDir.Equals("reportTemplates"))
                                {
                                    DirectoryInfo updaterDir = Directory.CreateDirectory(Path.Combine(installerTableDir.ToString(), workingDir));
                                    CopyDirectory(wwwrootEntry, updaterDir.FullName, true);
                                }
                            }
                        }
                    }
                }
            }

            // A second context reads the task again, so the status change below is tracked by the
            // same context that saves it.
            using (var db = new ValvarelDbContext(optionsBuilder.Options, null))
            {
                var serverTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskId);

                #region Tum dosyalari zipleme

                try
                {
                    // With includeBaseDirectory true, archive entries start with the staging
                    // folder's name, e.g. "<id>-folder/wwwroot/Interface/...". CreateFromDirectory
                    // throws when "<id>.zip" already exists, which lands in the catch as Failed.
                    ZipFile.CreateFromDirectory(uniquePathDir.FullName, Path.Combine(ValvarelWebHost.GetSystemBackupPath(), serverTaskId.ToString() + ".zip"), CompressionLevel.Fastest, true);
                    // The staging folder is removed only after the archive is written; if zipping
                    // throws, it stays on disk.
                    Directory.Delete(uniquePathDir.FullName, true);
                    serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Finished;


                }
                catch (Exception ex)
                {
                    // The exception's Turkish text is stored as the task's error.
                    serverTask.ErrorMessage = ex.GetExceptionMessage(Language.Turkish);
                    serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Failed;
                }

                #endregion
                // Saves the Finished or Failed status in both outcomes.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Copies every file of sourceDir into destinationDir and, when recursive, each subfolder
        /// tree beneath it. FileInfo.CopyTo does not overwrite, so an existing target file makes it
        /// throw partway, leaving earlier copies in place.
        /// </summary>
        internal static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // The subfolder list is taken before destinationDir is created, so a destination
            // inside sourceDir is not picked up and copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Creating an existing folder does nothing, which lets targets that callers created
            // beforehand pass.
            Directory.CreateDirectory(destinationDir);

            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    // Each level keeps its relative layout, e.g. source/x86/native is copied to
                    // destination/x86/native.
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        #endregion

        #region Dosyayi Tabloya Geri Yukle

        /// <summary>
        ///  Yuklenen yedek dosyasini calisma dizinine geri yukler
        /// </summary>
        public static async void Restore(string databaseName, string fileFullPath, ServerTask serverTask, User currentUser = null, string? culture = null)
        {
            // Restore is async void, so callers cannot await it and see its outcome only through
            // the ServerTask rows it writes.
            var connectionString = ValvarelWebHost.ConnectionString();

            using (ValvarelDbContext valvarelDbContext = CreateDbContext(connectionString))
            {
                var userName = currentUser?.Name;
                // The user is looked up by name in this context, so the Id written below is the
                // stored one; a user that is not found leaves the Id null.
                currentUser = await valvarelDbContext.Users.FirstOrDefaultAsync(x => x.Name == userName);
                // An existing "DatabaseBackupId" entry of the passed task is stamped with the user
                // and time; otherwise a new "SystemBackupId" entry whose value is the task's own
                // id is added.
                var systemBackup = serverTask.ServerTaskEntries.FirstOrDefault(x => x.Key == "DatabaseBackupId");
                if (systemBackup is not null)
                {
                    // Update attaches the entry as Modified before the two assignments, so the
                    // values set next are included in the SaveChanges below.
                    valvarelDbContext.ServerTaskEntries.Update(systemBackup);
                    systemBackup.ModifedByUserId = currentUser?.Id;
                    systemBackup.ModificationTime = DateTime.Now;
                }
                else
                {
                    valvarelDbContext.ServerTaskEntries.Add(ServerTaskHelper.CreateServerTaskEntry("SystemBackupId", serverTask.Id.ToString(), ServerTaskEntryType.StringType, serverTask.Id, currentUser?.Id));
                }
                valvarelDbContext.SaveChanges();
            }
            if (string.IsNullOrEmpty(connectionString))
                return;
            // The working runtimes folder; "runtimes_" beside it is its copy while a restore runs.
            var runtimesPath = Path.Combine(ValvarelWebHost.WorkingDirectory(), "runtimes");
            // The connection is made inside the try, so a server that refuses it marks the task
            // failed instead of escaping this async void method.
            using (ValvarelDbContext db = CreateDbContext(connectionString))
            {
                try
                {
                    // RequiresNew starts a transaction separate from any ambient one, and async
                    // flow lets it follow the awaits inside; disposing it without Complete rolls
                    // back what enlisted in it.
                    using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions { Timeout = TimeSpan.Zero }, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // Create sql connection object
                        using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                        {
                            // The connection is opened inside the scope, so it enlists in the
                            // scope's transaction.
                            sqlConnection.Open();
                            if (serverTask is not null)
                            {
                                // The name is built per culture, e.g. culture "en" and
                                // databaseName "x_y_z" give "Database: x_y_z upload in progress".
                                serverTask.Name = Localize(culture, "Database", "Veritabanı") + ": " + databaseName + " " + Localize(culture, "upload in progress", "yükleniyor");
                                // When the task row exists it is marked Started and saved at once;
                                // otherwise the passed task is only tracked by AddAsync and
                                // reaches the database on a later save.
                                ServerTask? belronexServerTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTask.Id);
                                if (belronexServerTask is not null)
                                    ChangeServerTask(db, belronexServerTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Started, serverTask.Name, null);
                                else
                                    await db.ServerTasks.AddAsync(serverTask);
                            }
                            // fileFullPath is the uploaded backup the caller saved under the database
                            // backup folder.
                            if (!File.Exists(fileFullPath))
                                throw new Exception("Files not found in db but exits in db: " + databaseName);

                            // The upload is renamed aside to "<path>_": success deletes it, and
                            // the catch renames it back.
                            File.Move(fileFullPath, fileFullPath + "_");
                            // A Guid-named folder under the system temp path keeps each extraction
                            // separate.
                            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                            ZipFile.ExtractToDirectory(fileFullPath + "_", tempFolder);

                            // The third "_"-separated part of databaseName names the folder inside
                            // the archive, e.g. "db_2_abc" looks for "abc"; with fewer than two
                            // underscores the index throws and the catch marks the task Failed.
                            var uniquePath = Path.Combine(tempFolder, databaseName.Split('_')[2]);

                            // If the archive has no such folder, nothing is restored, yet the task
                            // still ends Finished.
                            if (Directory.Exists(uniquePath))
                            {
                                foreach (var item in Directory.EnumerateFileSystemEntries(uniquePath))
                                {
                                    // Backslashes become slashes so the last path segment is taken
                                    // on any platform; GetFileNameWithoutExtension would also drop
                                    // a dot suffix from a folder name.
                                    string workingDir = Path.GetFileNameWithoutExtension(item.Replace(@"\", "/"));
                                    if (File.Exists(item))
                                    {
                                        var fileName = Path.GetFileName(item);
                                        // Top-level files overwrite same-named files in the
                                        // working directory.
                                        File.Move(item, Path.Combine(ValvarelWebHost.WorkingDirectory(), fileName), true);
                                    }
                                    else
                                    {
                                        if (workingDir.Equals("runtimes"))
                                        {
                                            // The working runtimes folder is copied to "runtimes_" first, so a
                                            // failed restore can put it back.
                                            if (Directory.Exists(runtimesPath))
                                                CopyDirectory(runtimesPath, runtimesPath + "_", true);

                                            // Only subfolders of the archived runtimes are moved
                                            // in; files directly inside it stay in the temp
                                            // folder.
                                            foreach (var runtime in Directory.EnumerateFileSystemEntries(item))
                                            {
                                                if (!File.Exists(runtime))
                                                {
                                                    // The current runtimes subfolder of the same name is
                                                    // emptied and removed before the backed-up one is
                                                    // moved in, because Directory.Move fails when the
                                                    // target exists.
                                                    var info = new DirectoryInfo(Path.Combine(runtimesPath, Path.GetFileName(runtime)));
                                                    if (info.Exists)
                                                    {
                                                        foreach (var file in info.GetFiles())
                                                            file.Delete();

                                                        foreach (var subDirectory in info.GetDirectories())
                                                            subDirectory.Delete(true);

                                                        Directory.Delete(info.FullName);
                                                    }

                                                    // The backed-up subfolder takes the same name, e.g.
                                                    // archive runtimes/win-x64 replaces working
                                                    // runtimes/win-x64; working subfolders with no match
                                                    // in the archive are kept.
                                                    Directory.Move(runtime, info.FullName);
                                                }
                                            }
                                        }
                                        // Inside the archived wwwroot, names are checked one level
                                        // deeper: each subfolder is scanned, and entries named
                                        // chomarapi, Interface, RemoteIcon or reportTemplates move
                                        // to the web root, e.g. wwwroot/a/Interface becomes <web
                                        // root>/Interface.
                                        if (workingDir.Equals("wwwroot"))
                                        {
                                            foreach (var installerTable in Directory.EnumerateFileSystemEntries(item))
                                            {
                                                if (!File.Exists(installerTable))
                                                {
                                                    foreach (var installerItem in Directory.EnumerateFileSystemEntries(installerTable))
                                                    {
                                                        var installerFolder = Path.GetFileNameWithoutExtension(installerItem.Replace(@"\", "/"));

                                                        if (installerFolder.Equals("chomarapi") || installerFolder.Equals("Interface") || installerFolder.Equals("RemoteIcon") || installerFolder.Equals("reportTemplates"))
                                                        {
                                                            Directory.Move(installerItem, Path.Combine(ValvarelWebHost.WebRootPath(), installerFolder));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // On success the set-aside upload and the runtimes copy are discarded,
                            // since nothing needs putting back.
                            if (File.Exists(fileFullPath + "_"))
                                File.Delete(fileFullPath + "_");
                            if (Directory.Exists(runtimesPath + "_"))
                                Directory.Delete(runtimesPath + "_", true);
                            if (File.Exists(fileFullPath))
                                File.Delete(fileFullPath);
                            if (Directory.Exists(uniquePath))
                                Directory.Delete(uniquePath, true);
                            // tempFolder's contents are deleted, leaving the empty folder itself
                            // in place.
                            var diCustomAppPath = new DirectoryInfo(tempFolder);
                            foreach (var file in diCustomAppPath.GetFiles())
                                file.Delete();

                            foreach (var subDirectory in diCustomAppPath.GetDirectories())
                                subDirectory.Delete(true);


                            // The task is read again and marked Finished, keeping the name set at
                            // the start.
                            if (serverTask is not null)
                            {
                                ServerTask? belronexServerTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTask.Id);
                                if (belronexServerTask is not null)
                                    ChangeServerTask(db, belronexServerTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Finished, serverTask.Name, null);
                                else
                                    await db.ServerTasks.AddAsync(serverTask);
                            }

                            // Complete is reached only when every step above succeeded; any throw
                            // skips it, so the scope rolls back on disposal.
                            transactionScope.Complete();
                            sqlConnection.Close();
                            // Empties the connection pools, so the connections this job used are
                            // not kept open for reuse.
                            SqlConnection.ClearAllPools();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception and returns its translated message.
                    string exceptionMessage = ex.GetExceptionMessage(Language.Turkish);

                    // By now the using blocks have disposed the transaction scope and connection,
                    // so the Failed status below is saved outside that scope.
                    if (serverTask is not null)
                    {
                        ServerTask? belronexServerTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTask.Id);

                        if (belronexServerTask is not null)
                            ChangeServerTask(db, belronexServerTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Failed, serverTask.Name, exceptionMessage);

                        else
                        {
                            // A task not in the database is stored directly with its Failed status
                            // and error.
                            serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Failed;
                            serverTask.ErrorMessage = exceptionMessage;

                            await db.ServerTasks.AddAsync(serverTask);
                            await db.SaveChangesAsync();
                        }
                    }

                    // The upload is renamed back to its original path, overwriting anything there,
                    // so the restore can be tried again.
                    if (File.Exists(fileFullPath + "_"))
                        File.Move(fileFullPath + "_", fileFullPath, true);
                    // The copy of the working runtimes folder made before the restore replaces it.
                    if (Directory.Exists(runtimesPath + "_"))
                    {
                        // The current runtimes folder, possibly half replaced, is emptied first
                        // because Directory.Delete without recursion needs an empty folder; then
                        // the copy is moved back under its name.
                        var diAbsolutePath = new DirectoryInfo(runtimesPath);

                        foreach (var file in diAbsolutePath.GetFiles())
                            file.Delete();

                        foreach (var subDirectory in diAbsolutePath.GetDirectories())
                            subDirectory.Delete(true);

                        Directory.Delete(runtimesPath);

                        Directory.Move(runtimesPath + "_", runtimesPath);
                    }
                }
            }
        }
        #endregion

        #region Veritabanı Yedeği aldır
        /// <summary>
        /// Veritabanı Yedeği aldır
        /// </summary>
        public async static Task Backup(string? databaseName, Guid serverTaskId, string? culture = null)
        {
            string? workingDirectory;
            var connectionString = ValvarelWebHost.ConnectionString();
            // With no connection string, the task is left untouched.
            if (string.IsNullOrEmpty(connectionString))
                return;
            // The SQL Server connection is made inside the try, so a server that refuses it (or a
            // connection string of another database type) marks the task failed.
            using (ValvarelDbContext dbContext = CreateDbContext(connectionString))
            {
                // The task is read before the try so the catch and finally can update it; it stays
                // null when the id matches no row.
                ServerTask? serverTask = await dbContext.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskId);
                var collectionFile = new BackupCollectionModel();
                try
                {
                    // As in Restore, work enlisted here commits only if Complete is reached.
                    using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions { Timeout = TimeSpan.Zero }, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // Create sql connection object
                        using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                        {
                            sqlConnection.Open();
                            // Directory'nin var olup olmadığı kontrol edilmesi
                            workingDirectory = ValvarelWebHost.WorkingDirectory();
                            // This return is inside the try, so the finally still calls
                            // SaveChanges and the scope is disposed without Complete; the task
                            // status is not changed.
                            if (serverTask is null || string.IsNullOrEmpty(workingDirectory) || serverTaskId == Guid.Empty || string.IsNullOrEmpty(databaseName))
                                return;

                            // The databaseName argument is only checked for emptiness; the backup
                            // target path comes from the task's "DatabaseBackupId" entry: the .bak
                            // is written beside the archive that DownloadBackup reads by that Value.
                            var backupEntry = serverTask.ServerTaskEntries.FirstOrDefault(x => x.Key == "DatabaseBackupId");
                            // E.g. an entry value "abc" gives "<database backup path>/abc.bak"; a
                            // missing entry makes databaseName null, and the throw below marks the
                            // task Failed.
                            databaseName = backupEntry is null ? null : Path.Combine(ValvarelWebHost.GetDatabaseBackupPath(), backupEntry.Value + ".bak");
                            if (string.IsNullOrEmpty(databaseName))
                                throw new FileNotFoundException("File not found.");

                            // The database name is spliced in with string.Format because T-SQL
                            // accepts no parameters for identifiers, while the target path goes in
                            // as @backupPath; the batch switches to that database, sets multi-user
                            // access, then backs it up.
                            string createSingleDbBackup = string.Format(@"use {0} alter database {0} set multi_user BACKUP DATABASE {0}" + " TO DISK = @backupPath", ValvarelWebHost.GetDatabaseName());
                            using (SqlCommand sqlCommand = new SqlCommand(createSingleDbBackup, sqlConnection))
                            {
                                sqlCommand.Parameters.AddWithValue("@backupPath", databaseName);
                                // A timeout of 0 lets the backup run without a command time limit.
                                sqlCommand.CommandTimeout = 0;
                                await sqlCommand.ExecuteNonQueryAsync();
                            }

                            BackupCollection backupCollection = new BackupCollection();
                            // The written .bak is recorded as the collection's database file; the
                            // working directory, if present, is the only installer folder passed
                            // along.
                            collectionFile.DatabaseFile = new BackupModel
                            {
                                Type = BackupType.Database,
                                File = databaseName
                            };

                            List<string> installerFolders = new List<string>();

                            if (Directory.Exists(workingDirectory))
                                installerFolders.Add(workingDirectory);

                            // The returned model's Path is the folder zipped next, and its ZipFile
                            // is the archive's target path.
                            collectionFile = backupCollection.GetBackupCollection(collectionFile, installerFolders);

                            // With includeBaseDirectory false, the folder's contents sit at the
                            // archive root.
                            ZipFile.CreateFromDirectory(collectionFile.Path, collectionFile.ZipFile, CompressionLevel.Fastest, false);

                            if (Directory.Exists(collectionFile.Path))
                                Directory.Delete(collectionFile.Path, true);

                            // The .bak is removed after zipping, leaving the archive as the kept
                            // result.
                            if (File.Exists(collectionFile.DatabaseFile.File))
                                File.Delete(collectionFile.DatabaseFile.File);

                            // The name shows the full .bak path, e.g. culture "en" gives
                            // "Database: <path>.bak ready"; any other culture gets the Turkish
                            // text.
                            serverTask.Name = Localize(culture, "Database", "Veritabanı") + ": " + databaseName + " " + Localize(culture, "ready", "hazır");
                            serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Finished;

                            transactionScope.Complete();
                            sqlConnection.Close();
                            SqlConnection.ClearAllPools();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception and returns its translated message.
                    string exceptionMessage = ex.GetExceptionMessage(Language.Turkish);

                    // ChangeServerTask saves the Failed status at once, and the finally below runs
                    // one more save.
                    if (serverTask is not null)
                        ChangeServerTask(dbContext, serverTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Failed, serverTask.Name, exceptionMessage);
                }
                finally
                {
                    // Runs on every path, storing either the Finished status or the Failed
                    // status set in the catch.
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Sets a task's status, name and error message and saves them at once, so the state is
        /// visible while the work goes on.
        /// </summary>
        private static void ChangeServerTask(ValvarelDbContext db, ServerTask serverTask, ServerTaskStatus status, string name, string? errorMessage)
        {
            serverTask.Status = status;
            serverTask.Name = name;
            // A null errorMessage clears any earlier error on the task.
            serverTask.ErrorMessage = errorMessage;
            // SaveChanges writes every change tracked by db, so pending additions or edits from
            // the caller are saved here as well.
            db.SaveChanges();
        }

        /// <summary>
        /// The English text for culture "en", else the Turkish one, as the controllers choose.
        /// </summary>
        private static string Localize(string? culture, string english, string turkish)
        {
            // Only the exact, case-sensitive "en" selects English: "en-US", "EN" or null all give
            // Turkish.
            return culture == "en" ? english : turkish;
        }

        /// <summary>
        /// A context of its own on the given connection string, as the background jobs build it.
        /// </summary>
        private static ValvarelDbContext CreateDbContext(string connectionString)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(connectionString);
            // Each call returns a new context that the caller owns and must dispose, as the using
            // blocks in this class do.
            return new ValvarelDbContext(optionsBuilder.Options, null);
        }
        #endregion
    }
}
