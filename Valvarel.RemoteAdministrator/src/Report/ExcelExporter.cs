/*
 * Exports a report to Excel files with NPOI and records its progress on a ServerTask row. Init
 * stores the connection string, mapper and reports folder in static fields and must run before
 * Export. Export opens its own DbContext, marks the task Started and counts the report's rows. It
 * then writes either one workbook into the reports folder or, above ReportCounter's threshold,
 * numbered part workbooks into a subfolder that is zipped and deleted. PrintItAsExcel fills each
 * sheet from GetReportQuery's queries, and the task ends Finished or Failed with a localized error
 * message.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Report
{
    public class ExcelExporter
    {
        /// <summary>
        /// Set by Init, and read again by Export when empty. A single-file report, or the folder of
        /// a split report, is placed directly under it.
        /// </summary>
        private static string _reportSaveDirectory;
        /// <summary>
        /// Each Export builds a fresh DbContext from it, so an export never uses the caller's
        /// context.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Projects FileScanLogEntry rows to ThreatLogDto for the quarantine sheet. It is null
        /// until Init runs.
        /// </summary>
        private static IMapper _mapper;

        /// <summary>
        /// The state is static and shared by every export. A later call replaces it for all exports
        /// that start afterwards.
        /// </summary>
        public static void Init(string connectionString, IMapper mapper)
        {
            _connectionString = connectionString;
            _mapper = mapper;
            _reportSaveDirectory = ValvarelWebHost.GetReportsPathUnderAppData();
        }

        /// <summary>
        /// When serverTaskId matches no row, a new Report task is added under serverTaskName.
        /// serverTaskName is also the file name of a single-file report, so it carries the .xlsx
        /// extension that the split path strips.
        /// </summary>
        public static async Task Export(Guid serverTaskId, ReportCreation reportCreation, string serverTaskName, string filter)
        {
            DbContextOptionsBuilder<ValvarelDbContext> dbContextOptionsBuilder =
                   new DbContextOptionsBuilder<ValvarelDbContext>();
            dbContextOptionsBuilder.UseCustomContextOptionBuilder(_connectionString);

            using (var dbContext = new ValvarelDbContext(dbContextOptionsBuilder.Options, null))
            {

                if (string.IsNullOrEmpty(_reportSaveDirectory))
                    _reportSaveDirectory = ValvarelWebHost.GetReportsPathUnderAppData();

                var serverTask = await dbContext.ServerTasks.FirstOrDefaultAsync(x => x.Id == serverTaskId);
                if (serverTask == null)
                {
                    serverTask = ServerTaskHelper.CreateServerTask(serverTaskName, ServerTaskStatus.Started, ServerTaskType.Report);
                    await dbContext.ServerTasks.AddAsync(serverTask);
                }

                // Saved before the work starts, so the task row exists and reads Started while
                // files are written. A found task that had finished or failed is reset here.
                serverTask.Status = ServerTaskStatus.Started;
                await dbContext.SaveChangesAsync();
                try
                {
                    var totalCount = await ReportCounter.GetTotal(reportCreation, dbContext);
                    // Above the threshold the report is split into part files. At or below it, one
                    // workbook is written.
                    if (totalCount > ReportCounter._oneHundredThousand)
                    {
                        // Replace strips every occurrence of .xlsx. A task named Threats.xlsx
                        // gives the folder <reports>/Threats, the archive <reports>/Threats.zip
                        // and the task name Threats.zip, which matches the archive PrintItPartly
                        // creates next to the folder.
                        var zipFileName = serverTaskName.Replace(".xlsx", "");
                        var folderPath = Path.Combine(_reportSaveDirectory, zipFileName);
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }

                        serverTask.Name = zipFileName + ".zip";
                        // The new name is saved before the part files are written, so the task row
                        // already names the archive.
                        await dbContext.SaveChangesAsync();
                        PrintItPartly(totalCount, dbContext, reportCreation, folderPath, filter);
                        serverTask.Status = ServerTaskStatus.Finished;
                    }
                    else
                    {
                        // Only the single-file path needs this check. On the split path,
                        // CreateDirectory on the subfolder also creates any missing parent
                        // folders.
                        if (!Directory.Exists(_reportSaveDirectory))
                        {
                            Directory.CreateDirectory(_reportSaveDirectory);
                        }
                        // LoopIt receives counter 0 and isThereLoop left false for an unsplit
                        // report.
                        PrintItAsExcel(_reportSaveDirectory, serverTaskName, 0, reportCreation, dbContext, filter: filter);
                        serverTask.Status = ServerTaskStatus.Finished;
                    }
                }
                catch (Exception ex)
                {
                    // Only English maps to en. Every other culture gets the Turkish message.
                    var cultureName = reportCreation.Culture == Language.English ? "en" : "tr";
                    serverTask.ErrorMessage = ExceptionHandler.GetExceptionMessage(ex, cultureName.GetLanguageEnum());
                    serverTask.Status = ServerTaskStatus.Failed;

                }

                // Persists Finished or Failed together with any error message. Errors thrown by
                // this save, or by the saves before the try, are not caught here.
                await dbContext.SaveChangesAsync();
            }

        }
        /// <summary>
        /// Writes one workbook at folderPath/fileName, and FileMode.Create replaces any file
        /// already there. The sheet holds an optional filter row, a localized header row and one
        /// row per result. counter and isThereLoop go to ExpressionHelper.LoopIt with the query.
        /// Report types other than Threats, ThreatLogs and Quarantine get no header or data.
        /// </summary>
        private static void PrintItAsExcel(string folderPath, string fileName, int counter, ReportCreation reportCreation,
            ValvarelDbContext dbContext, bool isThereLoop = false, string filter = "")
        {

            using (var file = new FileStream(Path.Combine(folderPath, fileName), FileMode.Create, FileAccess.Write))
            {
                IWorkbook workbook = new XSSFWorkbook();

                var sheet = workbook.CreateSheet(ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType));

                var row = sheet.CreateRow(0);

                var rowCount = 1;

                var filteredParameters = ReportDescriptionHelper.GetFilteredGroupsName(reportCreation, ReportExportType.Excel);

                // When the request has filter text, it fills the first cell of row 0. The header
                // then moves to row 1, so data starts at row 2 instead of 1.
                if (!string.IsNullOrEmpty(filteredParameters))
                {
                    row.CreateCell(0).SetCellValue(filteredParameters);
                    row = sheet.CreateRow(1);
                    rowCount = 2;
                }

                switch (reportCreation.ReportType)
                {
                    case ReportType.Threats:

                        // For the Threats type, GetThreatSql reads UrlScanLogEntries. The text
                        // LoopIt builds for the ReportCount column is appended to the SQL. The
                        // request's filter value, or an empty string, is passed with the query.
                        var dbThreat = dbContext.Database.GetModelFromQuery<ThreatDto>(GetReportQuery.Get<string>(reportCreation, dbContext) + ExpressionHelper.LoopIt("ReportCount", counter, isThereLoop), reportCreation.ReportByFilter?.FilterValue ?? string.Empty);


                        // The type is set to FileThreats only long enough to get the same summary
                        // from FileScanLogEntries, then set back. This matters because
                        // reportCreation is shared with the caller, and PrintItPartly names each
                        // part file from ReportType.
                        reportCreation.ReportType = ReportType.FileThreats;
                        var globalThreatQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                        reportCreation.ReportType = ReportType.Threats;

                        globalThreatQuery += ExpressionHelper.LoopIt("ReportCount", counter, isThereLoop);

                        var dbGlobalThreat = dbContext.Database.GetModelFromQuery<ThreatDto>(globalThreatQuery, reportCreation.ReportByFilter?.FilterValue ?? string.Empty);

                        // URL threats come first, then file threats. A threat found in both logs
                        // gets two rows.
                        var concatedQuery = dbThreat.Concat(dbGlobalThreat);


                        row.CreateCell(0).SetCellValue(reportCreation.Culture == Language.English ? "Threat Name" : "Tehdit Adı");
                        row.CreateCell(1).SetCellValue(reportCreation.Culture == Language.English ? "First Seen Time" : "İlk Görülme Zamanı");
                        row.CreateCell(2).SetCellValue(reportCreation.Culture == Language.English ? "Last Seen Time" : "Son Görülme Zamanı");
                        row.CreateCell(3).SetCellValue(reportCreation.Culture == Language.English ? "Affected Device Count" : "Etkilenen Cihaz Sayısı");
                        row.CreateCell(4).SetCellValue(reportCreation.Culture == Language.English ? "Report Count" : "Raporlanma Sayısı");
                        foreach (var item in concatedQuery)
                        {
                            row = sheet.CreateRow(rowCount);
                            row.CreateCell(0).SetCellValue(item.Name);
                            // The cell holds a string, with the date and time joined by a tab, not
                            // an Excel date value.
                            row.CreateCell(1).SetCellValue(item.FirstSeenTime.ToShortDateString() + " \t " + item.FirstSeenTime.ToShortTimeString());
                            row.CreateCell(2).SetCellValue(item.LastSeenTime.ToShortDateString() + " \t " + item.LastSeenTime.ToShortTimeString());
                            row.CreateCell(3).SetCellValue(item.AffectedDeviceCount);
                            row.CreateCell(4).SetCellValue(item.ReportCount);
                            rowCount++;
                        }
                        break;

                    case ReportType.ThreatLogs:

                        row.CreateCell(0).SetCellValue(reportCreation.Culture == Language.English ? "Date" : "Tarih");
                        row.CreateCell(1).SetCellValue(reportCreation.Culture == Language.English ? "Threat" : "Tehdit");
                        row.CreateCell(2).SetCellValue(reportCreation.Culture == Language.English ? "Device" : "Cihaz");
                        row.CreateCell(3).SetCellValue(reportCreation.Culture == Language.English ? "Application" : "Uygulama");
                        row.CreateCell(4).SetCellValue(reportCreation.Culture == Language.English ? "Location" : "Konum");
                        row.CreateCell(5).SetCellValue(reportCreation.Culture == Language.English ? "Status" : "Uygulanan Eylem");


                        IQueryable<ThreatLogDto> AllThreatLogDto = null;
                        IQueryable<ThreatLogDto> queryWithLoop = null;
                        // Sorted newest detection first before LoopIt receives the query with the
                        // part counter.
                        AllThreatLogDto = GetReportQuery.Get<IQueryable<ThreatLogDto>>(reportCreation, dbContext).OrderByDescending(x => x.DetectedAt).AsQueryable();
                        queryWithLoop = ExpressionHelper.LoopIt(AllThreatLogDto, counter, isThereLoop);

                        foreach (var item in queryWithLoop)
                        {
                            row = sheet.CreateRow(rowCount);
                            row.CreateCell(0).SetCellValue(item.DetectedAt.ToShortDateString() + " \t " + item.DetectedAt.ToShortTimeString());
                            row.CreateCell(1).SetCellValue(item.ThreatName);
                            row.CreateCell(2).SetCellValue(item.DeviceName);
                            row.CreateCell(3).SetCellValue(item.AgentType.GetNameString());
                            row.CreateCell(4).SetCellValue(item.Location);
                            // TaskHelper turns the scan action into text in the report culture.
                            row.CreateCell(5).SetCellValue(TaskHelper.GetActionType(item.Action, reportCreation.Culture));
                            rowCount++;
                        }
                        break;

                    case ReportType.Quarantine:
                        row.CreateCell(0).SetCellValue(reportCreation.Culture == Language.English ? "Date" : "Tarih");
                        row.CreateCell(1).SetCellValue(reportCreation.Culture == Language.English ? "Threat" : "Tehdit");
                        row.CreateCell(2).SetCellValue(reportCreation.Culture == Language.English ? "Device" : "Cihaz");
                        row.CreateCell(3).SetCellValue(reportCreation.Culture == Language.English ? "Application" : "Uygulama");
                        row.CreateCell(4).SetCellValue(reportCreation.Culture == Language.English ? "Location" : "Konum");
                        IQueryable<ThreatLogDto> queryWithLoopForFileScan = null;


                        // Sorted on the entry's ModificationTime, while the sheet shows
                        // DetectedAt. Ordering and LoopIt both run on FileScanLogEntry before the
                        // projection to ThreatLogDto through the mapper set in Init.
                        var dbFilesQuery = GetReportQuery.Get<IQueryable<FileScanLogEntry>>(reportCreation, dbContext).OrderByDescending(x => x.ModificationTime).AsQueryable();



                        dbFilesQuery = ExpressionHelper.LoopIt(dbFilesQuery, counter, isThereLoop);

                        queryWithLoopForFileScan = dbFilesQuery.ProjectTo<ThreatLogDto>(_mapper.ConfigurationProvider);
                        foreach (var item in queryWithLoopForFileScan)
                        {
                            row = sheet.CreateRow(rowCount);
                            row.CreateCell(0).SetCellValue(item.DetectedAt.ToShortDateString() + " \t " + item.DetectedAt.ToShortTimeString());
                            row.CreateCell(1).SetCellValue(item.ThreatName);
                            row.CreateCell(2).SetCellValue(item.DeviceName);
                            row.CreateCell(3).SetCellValue(item.AgentType.GetNameString());
                            row.CreateCell(4).SetCellValue(item.Location);
                            rowCount++;
                        }
                        break;

                    // Other report types leave a sheet holding at most the filter row.
                    default:
                        break;
                }

                // The workbook is written while the stream is still open. The using then closes
                // the file.
                workbook.Write(file);




            }
        }

        /// <summary>
        /// Writes part files named &lt;report type name&gt;_0.xlsx, _1.xlsx and onward into
        /// folderPath, always at least one. It then zips the folder and deletes it. The loop stops
        /// once totalCount minus ReportCounter.OneHundredThousandByCounter(counter) is zero or
        /// less, checked after counter has been raised.
        /// </summary>
        private static void PrintItPartly(int totalCount, ValvarelDbContext dbContext, ReportCreation reportCreation, string folderPath, string filter = "")
        {
            var counter = 0;
            do
            {
                var fileName = ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType) + "_" + counter +
                            ".xlsx";
                PrintItAsExcel(folderPath, fileName, counter, reportCreation, dbContext, true, filter);
                counter++;
            } while ((totalCount - ReportCounter.OneHundredThousandByCounter(counter)) > 0);

            // includeBaseDirectory true makes the folder the root entry of the archive, which is
            // written next to it as <folder>.zip. CreateFromDirectory throws if that archive
            // already exists, which leaves the task Failed and the folder in place.
            ZipFile.CreateFromDirectory(folderPath, folderPath + ".zip", CompressionLevel.Fastest, true);
            // The recursive delete removes the part files once they are in the archive.
            Directory.Delete(folderPath, true);
        }

    }
}
