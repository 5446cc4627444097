/*
 * Writes caller-supplied text to timestamped .txt files in the app's exports folder and streams
 * such files back for download. The export methods return only the generated file name, which a
 * caller later passes to DownloadExportedItem to locate the same file. ExportItemList and
 * DownloadExportedItem resolve names through GetPathInExportsFolder, while ExportIoCList combines
 * the path directly.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class ItemListHelper
    {
        public static string ExportItemList(ItemListType itemListType, string selectedValues, string title = null)
        {
            string fileTimestampIdentifier = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string uploadsFolder = ValvarelWebHost.GetExportsPathUnderAppData();
            // Names follow Export_<title or list type>-<UTC timestamp to milliseconds>.txt; a
            // given title replaces the list type, and the millisecond stamp keeps names distinct.
            string fileName = title == null ? "Export_" + itemListType + "-" + fileTimestampIdentifier + ".txt" : "Export_" + title + "-" + fileTimestampIdentifier + ".txt";

            string filePath = GetPathInExportsFolder(uploadsFolder, fileName);

            //Ayný list için önceden oluþturulmuþ dosyayý tekrar oluþturmamak için kontrol yapýlýyor
            if (!File.Exists(filePath))
            {
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    if (File.Exists(filePath))
                    {
                        // The writer is closed first so its handle no longer holds the file when
                        // WriteAllText reopens it and overwrites it with selectedValues.
                        sw.Close();
                        File.WriteAllText(filePath, selectedValues);
                    }
                }
            }

            return fileName;
        }

        /// <summary>
        /// Throws if fileName resolves outside the exports folder or the file cannot be opened.
        /// </summary>
        public static FileStreamResult DownloadExportedItem(string fileName, HttpContext httpContext)
        {
            var imagePath = GetPathInExportsFolder(ValvarelWebHost.GetExportsPathUnderAppData(), fileName);
            var contentType = "application/txt";
            httpContext.Response.ContentType = contentType;
            // Exposing Content-Disposition lets cross-origin browser script read the download file
            // name.
            httpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
            // The FileStreamResult takes over the stream and disposes it after writing the
            // response; FileShare.Read lets other readers open the file meanwhile.
            var fileStreamResult = new FileStreamResult(new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read), contentType)
            {
                FileDownloadName = fileName
            };

            return fileStreamResult;
        }

        private static string GetPathInExportsFolder(string exportsFolder, string fileName)
        {
            // A null or empty exports folder falls back to the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(exportsFolder) ? "." : exportsFolder);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // Appending the separator stops a sibling such as /data/exports2/x.txt from passing
            // the prefix test for /data/exports; a name like ../x.txt resolves to /data/x.txt and
            // is rejected.
            string baseWithSeparator = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(baseWithSeparator, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("The file name must refer to a file in the exports folder.");
            return fullPath;
        }

        public static string ExportIoCList(string selectedValues)
        {
            string fileTimestampIdentifier = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string uploadsFolder = ValvarelWebHost.GetExportsPathUnderAppData();
            string fileName = "Export_" + "IoC" + "-" + fileTimestampIdentifier + ".txt";

            // Here the path comes from Path.Combine alone, the name being built only from
            // constants and the timestamp.
            string filePath = Path.Combine(uploadsFolder, fileName);

            //Ayný list için önceden oluþturulmuþ dosyayý tekrar oluþturmamak için kontrol yapýlýyor
            if (!File.Exists(filePath))
            {
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    if (File.Exists(filePath))
                    {
                        // As in ExportItemList, the writer is closed before WriteAllText
                        // overwrites the newly created empty file.
                        sw.Close();
                        File.WriteAllText(filePath, selectedValues);
                    }
                }
            }

            return fileName;
        }
    }
}
