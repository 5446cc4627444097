using System;
using System.Collections.Generic;
using System.IO;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// What a database backup archive holds.
    /// </summary>
    public enum BackupType
    {
        Database = 0,
    }

    /// <summary>
    /// One file taken into a backup archive.
    /// </summary>
    public class BackupModel
    {
        public BackupType Type { get; set; }
        public string File { get; set; }
    }

    /// <summary>
    /// A database backup being gathered: the .bak file, the staging folder (Path) and the archive
    /// made from it (ZipFile).
    /// </summary>
    public class BackupCollectionModel
    {
        public BackupModel DatabaseFile { get; set; }
        public string Path { get; set; }
        public string ZipFile { get; set; }
    }

    /// <summary>
    /// Gathers a database backup and the given folders into one staging folder for zipping.
    /// </summary>
    public class BackupCollection
    {
        /// <summary>
        /// Copies the database file and each folder (under its own name) into a new folder in the
        /// temp path, which is outside the folders copied. The archive goes beside the .bak, under
        /// its name without the extension.
        /// </summary>
        public BackupCollectionModel GetBackupCollection(BackupCollectionModel collection, List<string> folders)
        {
            collection.Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(collection.Path);
            File.Copy(collection.DatabaseFile.File, System.IO.Path.Combine(collection.Path, System.IO.Path.GetFileName(collection.DatabaseFile.File)));

            foreach (var folder in folders)
                DatabaseHelper.CopyDirectory(folder, System.IO.Path.Combine(collection.Path, new DirectoryInfo(folder).Name), true);

            collection.ZipFile = System.IO.Path.ChangeExtension(collection.DatabaseFile.File, null);
            return collection;
        }
    }
}
