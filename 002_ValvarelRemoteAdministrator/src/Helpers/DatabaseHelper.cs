using Valvarel.RemoteAdministrator.Common;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Signalr;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.Response;
using Valvarel.RemoteAdministrator.Services.Business.Av;
using Valvarel.RemoteAdministrator.Services.Business.Crypto;
using Valvarel.RemoteAdministrator.Services.Business.Log;
using weltaRel.ExceptionHandler.Exceptions;
using weltaRel.ExceptionHandler.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Static helpers that back up the working directory and the database into zip archives and
    /// restore uploaded backups, recording progress on ServerTask records.
    /// </summary>
    public class DatabaseHelper
    {
        #region System Backup

        /// <summary>
        /// Http isteklerinde yapilan sunucu ayarlarinin yedeklemesi
        /// </summary>
        public async static Task SystemBackup(string backupName, Guid serverTaskId, string? culture = null)
        {
            // With no connection string no task record can be read or updated, so the backup is
            // skipped.
            var connectionString = ValvarelWebHost.ConnectionString();
            if (string.IsNullOrEmpty(connectionString))
                return;

            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(connectionString);
            using (var db = new ValvarelDbContext(optionsBuilder.Options, null))
            {
                // Only checks that the task exists; this context is disposed before the file work
                // starts, and a fresh one is opened later to record the result.
                var serverTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskId);
                if (serverTask is null)
                    return;

            }

            /* İşlem çalışma dizininin yedeklenmesi */
            var workingDirectory = ValvarelWebHost.WorkingDirectory();
            // An empty task id or backup name would produce a folder and zip named after nothing
            // useful, so those inputs end the method without writing anything.
            if (string.IsNullOrEmpty(workingDirectory) || serverTaskId == Guid.Empty || string.IsNullOrEmpty(backupName))
                return;
            if (!Directory.Exists(workingDirectory))
                return;

            // The staging folder is named after the task id, e.g. "<id>-folder", so the zip name
            // can be derived from the same id and two runs cannot share a folder.
            var uniqu = serverTaskId.ToString() + "-folder";

            DirectoryInfo uniquePathDir = Directory.CreateDirectory(Path.Combine(ValvarelWebHost.GetSystemBackupPath(), uniqu));
            var enumerableWorkingDirectory = Directory.EnumerateFileSystemEntries(workingDirectory);

            // Top-level files are copied as they are; of the subfolders only "runtimes" and
            // selected "wwwroot" children are kept, and all other directories are left out of the
            // backup.
            foreach (var item in enumerableWorkingDirectory)
            {
                if (File.Exists(item))
                {
                    string fileName = Path.GetFileName(item);
                    if (string.IsNullOrEmpty(fileName))
                        continue;
                    // File.Copy without overwrite throws if the staging folder already holds this
                    // file, for example after a repeated run with the same task id.
                    File.Copy(item, Path.Combine(uniquePathDir.FullName, fileName));
                }
                else
                {
                    /* Varsa runtimes klasorunun yedeklenmesi */
                    string workingDir = Path.GetFileName(item);
                    if (string.IsNullOrEmpty(workingDir))
                        continue;
                    // The comparison is case-sensitive, so a folder named "Runtimes" would not be
                    // backed up.
                    if (workingDir.Equals("runtimes"))
                    {
                        DirectoryInfo runtimesDir = Directory.CreateDirectory(Path.Combine(uniquePathDir.ToString(), workingDir));
                        CopyDirectory(item, runtimesDir.FullName, true);
                    }
                    /* Eklenti dizininin yedeklenmesi */
                    if (workingDir.Equals("wwwroot"))
                    {
                        DirectoryInfo installerTableDir = Directory.CreateDirectory(Path.Combine(uniquePathDir.FullName, workingDir));
                        var enumerableChomarolisDirectory = Directory.EnumerateFileSystemEntries(item);

                        // Only subdirectories of wwwroot are looked at; files directly under
                        // wwwroot are not copied.
                        foreach (var chomarolisItem in enumerableChomarolisDirectory)
                        {
                            if (!File.Exists(chomarolisItem))
                            {
                                workingDir = Path.GetFileName(chomarolisItem);
                                // Only these four wwwroot subfolders go into the backup; the
                                // restore looks for the same four names.
                                if (workingDir.Equals("chomarapi") || workingDir.Equals("Interface") || workingDir.Equals("RemoteIcon") || workingDir.Equals("reportTemplates"))
                                {
                                    DirectoryInfo updaterDir = Directory.CreateDirectory(Path.Combine(installerTableDir.ToString(), workingDir));
                                    CopyDirectory(chomarolisItem, updaterDir.FullName, true);
                                }
                            }
                        }
                    }
                }
            }

            using (var db = new ValvarelDbContext(optionsBuilder.Options, null))
            {
                // The task is read again because the earlier context is gone; serverTask is
                // dereferenced below without a null check.
                var serverTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskId);

                #region Tum dosyalari zipleme

                try
                {
                    // includeBaseDirectory is true, so the zip holds the "<id>-folder" directory
                    // as its root entry rather than its contents.
                    ZipFile.CreateFromDirectory(uniquePathDir.FullName, Path.Combine(ValvarelWebHost.GetSystemBackupPath(), serverTaskId.ToString() + ".zip"), CompressionLevel.Fastest, true);
                    // The staging folder is removed only after the zip succeeds; on failure it
                    // stays on disk.
                    Directory.Delete(uniquePathDir.FullName, true);
                    serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Completed;


                }
                catch (Exception ex)
                {
                    ex.GetExceptionMessage(culture: Language.Turkish);
                    serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Error;
                }

                #endregion
                // Saves the Completed or Error status in both outcomes.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Copies every file in sourceDir into destinationDir and, when recursive, each
        /// subdirectory in the same way. Files are copied without overwrite, so an existing target
        /// file throws.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Subdirectories are listed before any copy is made, so a destination inside the
            // source is not picked up while copying.
            DirectoryInfo[] dirs = dir.GetDirectories();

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
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        #endregion

        #region Dosyayi Tabloya Geri Yukle

        /// <summary>
        ///  Yuklenen yedek dosyasini calisma dizinine geri yukler
        /// </summary>
        public static async void Restore(string databaseName, string fileFullPath, ServerTask serverTask, User currentUser, string? culture = null)
        {
            var connectionString = ValvarelWebHost.ConnectionString();

            using (ValvarelDbContext valvarelDbContext = new ValvarelDbContext(connectionString, null))
            {
                // Reloads the user by user name so the Id stamped on the entry comes from this
                // context; a missing user makes currentUser null and the next use throws.
                currentUser = await valvarelDbContext.Users.FirstOrDefaultAsync(x => x.UserName == currentUser.UserName);
                var systemBackup = serverTask.ServerTaskEntries.FirstOrDefault(x => x.Key == "DatabaseBackupId");
                if (systemBackup is not null)
                {
                    // Update attaches the entry from the caller's graph so the changed audit
                    // fields are saved by this context.
                    valvarelDbContext.ServerTaskEntries.Update(systemBackup);
                    systemBackup.UpdatedById = currentUser.Id;
                    systemBackup.UpdatedDate = DateTime.Now;
                }
                else
                {
                    valvarelDbContext.ServerTaskEntries.Add(new ServerTaskEntry(Common.Enums.ServerTaskEntryProccessType.SystemBackup, serverTask, serverTask.Id.ToString(), currentUser));
                }
                // This record is saved before the connection-string check below, so it is written
                // even when the restore itself does not run.
                valvarelDbContext.SaveChanges();
            }
            if (string.IsNullOrEmpty(connectionString))
                return;
            // TimeSpan.Zero as the timeout requests the maximum allowed timeout rather than an
            // immediate expiry, so long file operations are not cut short by the scope.
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions { Timeout = TimeSpan.Zero }))
            {
                // Create sql connection object
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (ValvarelDbContext db = new ValvarelDbContext(connectionString, null))
                    {
                        try
                        {
                            if (serverTask is not null)
                            {
                                serverTask.Name = Kernel.ValvarelLocalizer(Message.Database, culture) + ": " + databaseName + " " + Kernel.ValvarelLocalizer(Message.ComponentUploadInProgress, culture);
                                ServerTask? belronexServerTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTask.Id);
                                if (belronexServerTask is not null)
                                    Kernel.ChangeBelronexServerTask(db, belronexServerTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.InProgress, serverTask.Name, null);
                                else
                                    await db.ServerTasks.AddAsync(serverTask);
                            }
                            // Convert.ToInt32 throws FormatException when databaseName is not
                            // numeric; the catch below then marks the task as failed.
                            var uploadedFiles = await db.Files.FirstOrDefaultAsync(x => x.Id == Convert.ToInt32(databaseName));
                            if (uploadedFiles is null)
                                throw new Exception("Files not found!");

                            if (!File.Exists(uploadedFiles.FullPath))
                                throw new Exception("Files not found in db but exits in db: " + databaseName);

                            // The upload is renamed with a trailing "_" first, so the file at the
                            // original path is not used while the contents are extracted from the
                            // copy.
                            File.Move(uploadedFiles.FullPath, uploadedFiles.FullPath + "_");
                            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                            ZipFile.ExtractToDirectory(uploadedFiles.FullPath + "_", tempFolder);

                            // Takes the third '_'-separated part of databaseName as the archive's
                            // root folder; fewer than three parts throws IndexOutOfRangeException.
                            var uniquePath = Path.Combine(tempFolder, databaseName.Split('_')[2]);

                            if (Directory.Exists(uniquePath))
                            {
                                foreach (var item in Directory.EnumerateFileSystemEntries(uniquePath))
                                {
                                    string workingDir = item.ReplaceAll(@"\", "/").GetFileNameWithoutExtension();
                                    if (File.Exists(item))
                                    {
                                        var fileName = Path.GetFileName(item);
                                        // Top-level files overwrite their counterparts in the
                                        // working directory.
                                        File.Move(item, Path.Combine(ValvarelWebHost.WorkingDirectory(), fileName), true);
                                    }
                                    else
                                    {
                                        if (workingDir.Equals("runtimes"))
                                        {
                                            foreach (var runtime in Directory.EnumerateFileSystemEntries(item))
                                            {
                                                if (!File.Exists(runtime))
                                                {
                                                    // The current runtimes folder is emptied and removed
                                                    // before the backed-up one is moved in, because
                                                    // Directory.Move fails when the target exists.
                                                    var info = new DirectoryInfo(ValvarelWebHost.WorkingDirectory() + @"/runtimes");
                                                    foreach (var file in info.GetFiles())
                                                        file.Delete();

                                                    foreach (var subDirectory in info.GetDirectories())
                                                        subDirectory.Delete(true);

                                                    Directory.Delete(ValvarelWebHost.WorkingDirectory() + @"/runtimes");

                                                    Directory.Move(runtime, ValvarelWebHost.WorkingDirectory() + "/runtimes");
                                                }
                                            }
                                        }
                                        if (workingDir.Equals("wwwroot"))
                                        {
                                            // Looks inside each subfolder of wwwroot and moves
                                            // only the four folder names the backup writes.
                                            foreach (var installerTable in Directory.EnumerateFileSystemEntries(item))
                                            {
                                                if (!File.Exists(installerTable))
                                                {
                                                    foreach (var installerItem in Directory.EnumerateFileSystemEntries(installerTable))
                                                    {
                                                        var installerFolder = installerItem.ReplaceAll(@"\", "/").GetFileNameWithoutExtension();

                                                        if (installerFolder.Equals("chomarapi") || installerFolder.Equals("Interface") || installerFolder.Equals("RemoteIcon") || installerFolder.Equals("reportTemplates"))
                                                        {
                                                            Directory.Move(installerItem, ValvarelWebHost.SetWwwroot(installerFolder));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Read again after the file moves so the cleanup below works on the
                            // row as it is now.
                            uploadedFiles = await db.Files.FirstOrDefaultAsync(x => x.Id == Convert.ToInt32(databaseName));
                            if (uploadedFiles is null)
                                throw new Exception("Files not found!");
                            if (File.Exists(uploadedFiles.FullPath + "_"))
                                File.Delete(uploadedFiles.FullPath + "_");
                            if (File.Exists(uploadedFiles.FullPath))
                                File.Delete(uploadedFiles.FullPath);
                            if (Directory.Exists(uniquePath))
                                Directory.Delete(uniquePath, true);
                            // Empties the temporary extraction folder, but the folder itself
                            // stays.
                            var diCustomAppPath = new DirectoryInfo(tempFolder);
                            foreach (var file in diCustomAppPath.GetFiles())
                                file.Delete();

                            foreach (var subDirectory in diCustomAppPath.GetDirectories())
                                subDirectory.Delete(true);


                            if (serverTask is not null)
                            {
                                ServerTask? belronexServerTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTask.Id);
                                if (belronexServerTask is not null)
                                    Kernel.ChangeBelronexServerTask(db, belronexServerTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Completed, serverTask.Name, null);
                                else
                                    await db.ServerTasks.AddAsync(serverTask);
                            }

                            // Marks the scope complete before the antivirus update, so a failure
                            // in that call is not a reason to roll back.
                            transactionScope.Complete();

                            if (!string.IsNullOrEmpty(fileFullPath))
                                await new AvService().UpdateAvByAvListActions();

                        }
                        catch (Exception ex)
                        {
                            string exceptionMessage = ex.GetExceptionMessage(culture: Language.Turkish);
                            string exceptionTranslateMessage = ex.GetExceptionTranslateMessage(culture: Language.Turkish);

                            if (serverTask is not null)
                            {
                                ServerTask? belronexServerTask = await db.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTask.Id);

                                if (belronexServerTask is not null)
                                    Kernel.ChangeBelronexServerTask(db, belronexServerTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Error, serverTask.Name, null);

                                else
                                {
                                    serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Error;

                                    await db.ServerTasks.AddAsync(serverTask);
                                }
                            }

                            Kernel.SaveException(ex, Source.DbContext, new { is_partial = false, culture = culture });

                            // Rollback of the renamed files uses databaseName as a path, while the
                            // rename above used the file row's FullPath.
                            if (File.Exists(databaseName + "_"))
                                File.Move(databaseName + "_", databaseName, true);
                            // These paths have no separator before "runtimes", unlike the
                            // "/runtimes" paths used above.
                            if (Directory.Exists(ValvarelWebHost.WorkingDirectory() + @"runtimes_"))
                            {
                                var diAbsolutePath = new DirectoryInfo(ValvarelWebHost.WorkingDirectory() + @"runtimes");

                                foreach (var file in diAbsolutePath.GetFiles())
                                    file.Delete();

                                foreach (var subDirectory in diAbsolutePath.GetDirectories())
                                    subDirectory.Delete(true);

                                Directory.Delete(ValvarelWebHost.WorkingDirectory() + @"runtimes");

                                Directory.Move(ValvarelWebHost.WorkingDirectory() + @"runtimes_", ValvarelWebHost.WorkingDirectory() + @"runtimes");
                            }
                            db.ChangeCurrentDatabaseHash();
                        }
                    }
                    sqlConnection.Close();
                    // Clears every pool in the process, not only this connection's pool, so other
                    // open work has to reconnect.
                    SqlConnection.ClearAllPools();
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
            if (string.IsNullOrEmpty(connectionString))
                return;
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions { Timeout = TimeSpan.Zero }))
            {
                // Create sql connection object
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    using (ValvarelDbContext dbContext = new ValvarelDbContext(connectionString, null))
                    {
                        ServerTask? serverTask = await dbContext.ServerTasks.Include(x => x.ServerTaskEntries).FirstOrDefaultAsync(x => x.Id == serverTaskId);
                        var collectionFile = new BackupCollectionModel();
                        try
                        {
                            // Directory'nin var olup olmadığı kontrol edilmesi
                            workingDirectory = ValvarelWebHost.WorkingDirectory();
                            // An early return here still runs the finally block, so SaveChanges is
                            // called with no changes.
                            if (serverTask is null || string.IsNullOrEmpty(workingDirectory) || serverTaskId == Guid.Empty || string.IsNullOrEmpty(databaseName))
                                return;

                            // The databaseName argument is only checked for emptiness; the backup
                            // target path comes from the Files row named by the task's
                            // SelectedItem.
                            databaseName = dbContext.Files.FirstOrDefault(x => x.Id == Convert.ToInt32(serverTask.SelectedItem))?.FullPath;
                            if (string.IsNullOrEmpty(databaseName))
                                throw new ValvarelException("File not found.");

                            // The database name is placed into the SQL text with string.Format
                            // because identifiers cannot be passed as parameters; only the disk
                            // path is a parameter.
                            string createSingleDbBackup = string.Format(@"use {0} alter database {0} set multi_user BACKUP DATABASE {0}" + " TO DISK = @backupPath", Valvarel.RemoteAdministrator.Models.Constants.DataBaseName);
                            using (SqlCommand sqlCommand = new SqlCommand(createSingleDbBackup, sqlConnection))
                            {
                                sqlCommand.Parameters.AddWithValue("@backupPath", databaseName);
                                // A timeout of 0 removes the command limit, which a full database
                                // backup may need.
                                sqlCommand.CommandTimeout = 0;
                                await sqlCommand.ExecuteNonQueryAsync();
                            }

                            BackupCollection backupCollection = new BackupCollection();
                            collectionFile.DatabaseFile = new BackupModel
                            {
                                Type = BackupType.Database,
                                File = databaseName,
                                States = backupCollection.GetCollectionStates(BackupType.Database)
                            };

                            List<string> installerFolders = new List<string>();

                            if (Directory.Exists(workingDirectory))
                                installerFolders.Add(workingDirectory);

                            collectionFile = backupCollection.GetBackupCollection(collectionFile, installerFolders);

                            // includeBaseDirectory is false here, so the zip holds the collected
                            // contents at its root, unlike SystemBackup.
                            ZipFile.CreateFromDirectory(collectionFile.Path, collectionFile.ZipFile, CompressionLevel.Fastest, false);

                            if (Directory.Exists(collectionFile.Path))
                                Directory.Delete(collectionFile.Path, true);

                            // The .bak file is deleted once zipped, so only the archive remains.
                            if (File.Exists(collectionFile.DatabaseFile.File))
                                File.Delete(collectionFile.DatabaseFile.File);

                            serverTask.Name = Kernel.ValvarelLocalizer(Message.Database, culture) + ": " + databaseName + " " + Kernel.ValvarelLocalizer(Message.ComponentUploadReady, culture);
                            serverTask.Status = Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Completed;

                            transactionScope.Complete();
                        }
                        catch (Exception ex)
                        {
                            Kernel.SaveException(ex);

                            string exceptionMessage = ex.GetExceptionTranslateMessage(culture: Language.Turkish);

                            if (serverTask is not null)
                                Kernel.ChangeBelronexServerTask(dbContext, serverTask, Valvarel.RemoteAdministrator.Models.ServerTaskStatus.Error, serverTask.Name, null);
                        }
                        finally
                        {
                            // Runs on every path, storing either the Completed status or the Error
                            // status set in the catch.
                            dbContext.SaveChanges();
                        }
                    }
                    sqlConnection.Close();
                    SqlConnection.ClearAllPools();
                }
            }
        }
        #endregion
    }
}
