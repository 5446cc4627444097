/*
 * Builds report files for a server task and records the outcome on that task. BeginReportCreation
 * counts the rows and picks one of three outputs: a single file, a folder of numbered parts, or a
 * folder shared by several custom reports. It then calls either the Excel/CSV writer or the
 * template path that produces PDF or HTML. Every path reads the static paths and mapper set by
 * Init, so Init must run first. Rows come from GetReportQuery for each report type, are paged by
 * part index through LoopIt, and are placed into cells by reflection over the selected column
 * names. Part and shared folders end up as zip archives, the result can be mailed, and any
 * exception is stored on the task as a failure.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using Attachment = System.Net.Mail.Attachment;
using System.Reflection;
using System.Text;
using System.Data;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO.Compression;
using static Valvarel.RemoteAdministrator.Helpers.ReportsTitleTemplate;
using Valvarel.RemoteAdministrator.Common;
using static Valvarel.RemoteAdministrator.Models.DataContracts.NotificationSettingDto;
using weltaRel.ExceptionHandler.Models;

namespace Valvarel.RemoteAdministrator.Report
{
    /// <summary>
    /// Every member is static, so nothing is created per instance. The paths, mapper and compiled
    /// pattern are shared by all report runs in the process. Each run still gets its own DbContext
    /// inside BeginReportCreation and passes it down to every writer it calls.
    /// </summary>
    public class ValvarelReporter
    {
        /// <summary>
        /// Read only when BeginReportCreation builds its private DbContext options. It stays null
        /// until Init runs, so a report started before Init gets a builder with no connection
        /// string.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Folder under the web root that holds the tabular template allkindOfType.cshtml, the
        /// chart template graphicalReport.cshtml and the converter executable. GetFileName and
        /// PrintItAsPdf open templates by combining this folder with the template name.
        /// </summary>
        private static string _reportTemplatesDirectory;
        /// <summary>
        /// Root for every output: single files, part folders, shared custom-report folders and the
        /// zip archives made from them. Mail attachment paths are also built by combining this
        /// folder with the task name or the file name.
        /// </summary>
        private static string _reportSaveDirectory;
        /// <summary>
        /// Full path of the converter that CreatePdf starts. Because the process is started by this
        /// absolute path with shell execution off, a missing executable makes Process.Start throw,
        /// and BeginReportCreation records that as a failed task.
        /// </summary>
        private static string _wkHtmlToPdfPath;
        /// <summary>
        /// Used for ProjectTo in the Threats, AgentNotInstalled and internet activity reports, and
        /// for Map in the audit log report. Its ConfigurationProvider must know those mappings, or
        /// those report types throw while building.
        /// </summary>
        private static IMapper _mapper;

        /// <summary>
        /// Matches template placeholders of the form ${name} and captures the text between the
        /// braces as "name". For example, "${body}" yields "body". The captured name is what
        /// ReplaceFieldValues receives.
        /// </summary>
        private static readonly Regex FieldPattern = new Regex("\\$\\{(?<name>[^}]+)\\}", RegexOptions.Compiled);

        /// <summary>
        /// Must run before any report is built, because every other member reads these static paths
        /// and the mapper. The template folder is created if absent, so later template reads fail
        /// only on a missing file, not a missing folder.
        /// </summary>
        public static void Init(string connectionString, string webRootPath, IMapper mapper)
        {
            _connectionString = connectionString;
            _mapper = mapper;
            // The template folder is placed under the given web root. For example, a web root
            // ending in wwwroot gives wwwroot/reportTemplates, and the templates and converter are
            // expected directly inside it.
            _reportTemplatesDirectory = Path.Combine(webRootPath, "reportTemplates");
            if (!Directory.Exists(_reportTemplatesDirectory))
            {
                Directory.CreateDirectory(_reportTemplatesDirectory);
            }
            // wkhtmltopdf is expected to sit next to the HTML templates. CreatePdf starts it from
            // this path with no further lookup.
            _wkHtmlToPdfPath = Path.Combine(_reportTemplatesDirectory, "wkhtmltopdf.exe");
            // Unlike the template folder, the save folder is not created here. The single-file
            // Excel/CSV branch creates it before writing, and GetFileName and PrintItAsPdf create
            // the folders they write into, including missing parents.
            _reportSaveDirectory = ValvarelWebHost.GetReportsPathUnderAppData();
        }

        /// <summary>
        /// Runs one report end to end on its own DbContext and records progress on a server task.
        /// If no task matches ServerTaskId, a new Pending one is created. The task row is saved as
        /// Pending before any work starts, so the status is visible while the file is being built.
        /// </summary>
        public static async Task BeginReportCreation(ReportCreation reportCreation, string culture = null, string reportTemplateName = "")
        {
            // The options use the connection string stored by Init. Nothing here checks that Init
            // has run, so the order of startup calls matters.
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            // A private context is used so the report can run outside the request that started it.
            // Everything is tracked here and saved once more after the try block.
            using var dbContext = new ValvarelDbContext(optionsBuilder.Options, null);

            // A null or unknown ServerTaskId matches no row and falls through to creating a new
            // task. Either way the run then has a tracked task whose status and error text it can
            // update.
            var serverTask = await dbContext.ServerTasks.FirstOrDefaultAsync(x => x.Id == reportCreation.ServerTaskId);
            if (serverTask == null)
            {
                // The new task takes the request's ServerTaskName. The split and shared-folder
                // branches below later replace that name with the name of the zip archive they
                // create.
                serverTask = ServerTaskHelper.CreateServerTask(reportCreation.ServerTaskName, ServerTaskStatus.Waiting, ServerTaskType.Report);
                await dbContext.ServerTasks.AddAsync(serverTask);
            }
            // Applied to an existing task too. A task that finished or failed in an earlier run
            // therefore shows as waiting again for the length of this run.
            serverTask.Status = ServerTaskStatus.Waiting;
            // This first save either inserts the new task row or stores the reset status. It runs
            // before any counting or file work, which can take long for large results.
            await dbContext.SaveChangesAsync();

            // Errors from counting, querying, writing files, starting the converter or sending
            // mail all reach the catch below. The task is then marked Failed, and the save after
            // the catch still runs.
            try
            {
                // Excel and CSV follow one of three paths. Results above the large threshold are
                // written in parts and zipped. A run that is one of several custom reports shares
                // a folder that is zipped when the last report finishes. Anything else becomes a
                // single file in the save directory.
                if (reportCreation.ReportExportType == ReportExportType.Excel || reportCreation.ReportExportType == ReportExportType.Csv)
                {
                    // The count covers the whole result rather than one part. It alone decides
                    // whether the split branch runs, before the custom report list is even looked
                    // at.
                    int totalCount = await ReportCounter.GetTotal(reportCreation, dbContext);
                    // fileName ends up as the name of the produced file or archive relative to the
                    // save folder. It is turned into a full path just before mailing.
                    string fileName = string.Empty;
                    string folderName = string.Empty;
                    // Above this count the output becomes a folder of numbered parts. The task is
                    // renamed to the .zip before printing starts, so the name shown for the task
                    // already points at the final archive.
                    if (totalCount > ReportCounter._oneHundredThousand)
                    {
                        // Only Excel and CSV reach this switch, so folderName is always set. A
                        // task name that lacks the expected extension is kept whole as the folder
                        // name.
                        switch (reportCreation.ReportExportType)
                        {
                            case ReportExportType.Excel:
                                // The extension is stripped to get the folder name. For example,
                                // "Threats.xlsx" becomes folder "Threats" and archive
                                // "Threats.zip".
                                folderName = reportCreation.ServerTaskName.Replace(".xlsx", "");
                                break;

                            case ReportExportType.Csv:
                                folderName = reportCreation.ServerTaskName.Replace(".csv", "");
                                break;
                        }
                        // The part folder sits directly in the save folder. The archive is later
                        // created beside it, with the same name plus ".zip".
                        var folderPath = Path.Combine(_reportSaveDirectory, folderName);
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        fileName = folderName + ".zip";
                        // The new name is saved at once, so the task already shows the archive
                        // name while parts are still being written. The final save at the end
                        // would otherwise be the first to store it.
                        serverTask.Name = fileName;
                        await dbContext.SaveChangesAsync();
                        // PrintItPartly writes parts numbered from 0 into the folder and marks
                        // this report's custom entry as finished itself. It zips and deletes the
                        // folder only when no custom entries remain open.
                        PrintItPartly(totalCount, dbContext, reportCreation, folderPath, culture, reportTemplateName, id: serverTask.CreatedByUserId);
                        // With custom reports, the task counts as completed only once every report
                        // in the list is completed. Otherwise this report alone completes it.
                        if (reportCreation.CustomReports != null)
                        {
                            // Each run handles exactly one report type. The entry matching that
                            // type is the one this run completes, while entries of other types are
                            // completed by the runs for those types.
                            var customReport = reportCreation.CustomReports.FirstOrDefault(x => x.ReportType == reportCreation.ReportType);
                            if (customReport != null)
                            {
                                customReport.Status = ServerTaskStatus.Finished;
                                // Example: entries A Finished and B Waiting leave the task
                                // Waiting. When B's run marks B Finished, every entry matches and
                                // the task becomes Finished.
                                if (reportCreation.CustomReports.All(x => x.Status == ServerTaskStatus.Finished))
                                {
                                    serverTask.Status = ServerTaskStatus.Finished;
                                }
                            }
                        }
                        else
                        {
                            serverTask.Status = ServerTaskStatus.Finished;
                        }
                    }
                    else if (reportCreation.CustomReports != null && reportCreation.CustomReports.Count() > 1)
                    {
                        switch (reportCreation.ReportExportType)
                        {
                            case ReportExportType.Excel:
                                // Same extension stripping as in the split branch, so a group of
                                // Excel reports shares one folder named after the task. A name
                                // without ".xlsx" is used whole.
                                folderName = reportCreation.ServerTaskName.Replace(".xlsx", "");
                                break;

                            case ReportExportType.Csv:
                                folderName = reportCreation.ServerTaskName.Replace(".csv", "");
                                break;
                        }
                        // The archive name is stored before the archive exists, so the task shows
                        // its final name while the group's reports are still running.
                        serverTask.Name = folderName + ".zip";
                        await dbContext.SaveChangesAsync();
                        var folderPath = Path.Combine(_reportSaveDirectory, folderName);
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        switch (reportCreation.ReportExportType)
                        {
                            case ReportExportType.Excel:
                                // Here the file suffix is fixed at _1, while PrintItPartly numbers
                                // parts from _0. For a generated name Devices, this report's file
                                // is Devices_1.xlsx inside the shared folder.
                                fileName = ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined, reportTemplateName) + "_1.xlsx";
                                break;

                            case ReportExportType.Csv:
                                fileName = ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined, reportTemplateName) + "_1.csv";
                                break;
                        }
                        // Part index 0 and isThereLoop false mean the whole result goes into this
                        // one file, with no paging.
                        PrintItAsExcelAndCsv(folderPath, fileName, 0, reportCreation, dbContext, false, culture, id: serverTask.CreatedByUserId);
                        // The entry is marked only after the file has been written. If the write
                        // throws, control goes to the catch, so the entry stays open and the
                        // folder is not zipped.
                        var customReport = reportCreation.CustomReports.FirstOrDefault(x => x.ReportType == reportCreation.ReportType);
                        if (customReport != null)
                        {
                            customReport.Status = ServerTaskStatus.Finished;
                            if (reportCreation.CustomReports.All(x => x.Status == ServerTaskStatus.Finished))
                            {
                                try
                                {
                                    // The last argument, true, puts the folder itself as the root
                                    // entry inside the archive. The folder is removed in finally,
                                    // so a failed zip still leaves no loose folder behind.
                                    ZipFile.CreateFromDirectory(folderPath, folderPath + ".zip", CompressionLevel.Fastest, true);
                                }
                                finally
                                {
                                    if (Directory.Exists(folderPath))
                                    {
                                        // The recursive delete removes the report files together
                                        // with the folder. Only the archive beside it remains in
                                        // the save folder.
                                        Directory.Delete(folderPath, true);
                                    }
                                }
                                // Set again here with the same value saved earlier in this branch,
                                // and stored by the final save.
                                serverTask.Name = folderName + ".zip";
                                serverTask.Status = ServerTaskStatus.Finished;
                            }
                        }
                    }
                    else
                    {
                        // The save folder may not exist yet on a first run. Opening a FileStream
                        // in a missing folder throws, which is why it is created here.
                        if (!Directory.Exists(_reportSaveDirectory))
                        {
                            Directory.CreateDirectory(_reportSaveDirectory);
                        }
                        // Single-file path. The file is written straight into the save directory
                        // under the task name.
                        PrintItAsExcelAndCsv(_reportSaveDirectory, reportCreation.ServerTaskName, 0, reportCreation, dbContext, false, culture, id: serverTask.CreatedByUserId);
                        // For Excel and CSV, GetFileName still reads the template and resolves its
                        // fields, but it writes no file for these types. Its return value is the
                        // ServerTaskName passed in, which becomes the attachment name.
                        fileName = GetFileName(_reportSaveDirectory, reportCreation.ServerTaskName, reportCreation, dbContext, serverTask.CreatedByUserId);
                        serverTask.Status = ServerTaskStatus.Finished;
                        // A list with exactly one custom report is handled like a plain single
                        // file. Its only entry is marked finished so that CheckCustomReport sees
                        // the group as complete when the attachment path is built.
                        if (reportCreation.CustomReports != null && reportCreation.CustomReports.Count() == 1)
                        {
                            reportCreation.CustomReports.FirstOrDefault().Status = ServerTaskStatus.Finished;
                        }
                    }
                    // When every custom report is complete, the attachment is the zip named by the
                    // task. Otherwise it is the single file produced above.
                    fileName = CheckCustomReport(reportCreation.CustomReports, reportCreation.ReportType) ? Path.Combine(_reportSaveDirectory, serverTask.Name) : Path.Combine(_reportSaveDirectory, fileName);
                    // Only the presence of a setting with the key MailInformation is checked. Its
                    // value is not read here; the recipient and texts come from the request.
                    var mailInformationSetting = dbContext.Settings.FirstOrDefault(x => x.Key == "MailInformation");
                    //bir kere gonderelim
                    bool loop = true;
                    // loop starts true for a request without custom reports. With a list, mail
                    // goes out only when the list is empty or every entry is finished, so a group
                    // of reports sends one mail after its last report completes.
                    if (reportCreation.CustomReports != null)
                    {
                        loop = !reportCreation.CustomReports.Any() || (reportCreation.CustomReports.All(x => x.Status == ServerTaskStatus.Finished));
                    }
                    // Mail needs all three conditions: the setting row, a non-empty recipient and
                    // a completed group. Without any of them, the task keeps the status set by the
                    // branch above.
                    if (mailInformationSetting != null && !string.IsNullOrEmpty(reportCreation.ReceiverInformation?.MailTo) && loop)
                    {
                        // The attachment opens the file from disk, so the file or archive must
                        // already exist at this point.
                        Attachment attachment = new Attachment(fileName);
                        // The culture is passed to the mail sender as well. The attachment is the
                        // full path computed above, either the archive named by the task or the
                        // single file.
                        bool sendMailResult = await MailSender.SendAsync(reportCreation.ReceiverInformation.MailTo, reportCreation.ReceiverInformation.MailSubject, reportCreation.ReceiverInformation.MailContent, reportCreation.ReceiverInformation.CcList, reportCreation.ReceiverInformation.BccList, culture: culture, attachment);
                        // A failed send turns an otherwise finished task into an error.
                        serverTask.Status = sendMailResult ? ServerTaskStatus.Finished : ServerTaskStatus.Failed;
                        serverTask.ErrorMessage = culture == "en" ? @"Mail not send" : @"Mail gönderilemedi";
                    }
                }
                else
                {
                    // PDF and HTML use a lower threshold for splitting into parts than Excel and
                    // CSV.
                    // Only tabular reports are counted (the count decides their split); the counter
                    // knows none of the graphical report types.
                    int totalCount = reportCreation.GraphicalReportType == GraphicalReportType.Undefined ? await ReportCounter.GetTotal(reportCreation, dbContext, serverTask.CreatedByUserId) : 0;
                    // In this branch fileName and folderName are reused for different roles in
                    // each sub-branch, so read them by what is assigned, not by their names.
                    string folderName = string.Empty;
                    string fileName = string.Empty;
                    // Only AllTypes reports are split. Graphical reports are always rendered as
                    // one document.
                    if (totalCount > ReportCounter._tenThousand && reportCreation.GraphicalReportType == GraphicalReportType.Undefined)
                    {
                        // The extension is removed to name the part folder. For example,
                        // "Devices.pdf" gives folder "Devices", and the archive becomes
                        // "Devices.zip".
                        switch (reportCreation.ReportExportType)
                        {
                            case ReportExportType.Pdf:
                                fileName = reportCreation.ServerTaskName.Replace(".pdf", "");

                                break;

                            case ReportExportType.Html:
                                fileName = reportCreation.ServerTaskName.Replace(".html", "");
                                break;
                        }
                        // Here fileName holds the folder name and folderName holds the archive
                        // name, the reverse of the Excel and CSV branch.
                        var folderPath = Path.Combine(_reportSaveDirectory, fileName);
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        folderName = fileName + ".zip";
                        // Saved immediately so the task shows the archive name during the part
                        // loop, which renders one document per part.
                        serverTask.Name = folderName;
                        await dbContext.SaveChangesAsync();
                        // For PDF and HTML, PrintItPartly loops over PrintItAsPdf, which names
                        // each part itself from the report type and the part index.
                        PrintItPartly(totalCount, dbContext, reportCreation, folderPath, reportTemplateName, culture, id: serverTask.CreatedByUserId);
                        if (reportCreation.CustomReports != null)
                        {
                            // The same completion rule as the Excel and CSV split branch: the task
                            // becomes Finished only when every custom entry is finished.
                            var customReport = reportCreation.CustomReports.FirstOrDefault(x => x.ReportType == reportCreation.ReportType);
                            if (customReport != null)
                            {
                                customReport.Status = ServerTaskStatus.Finished;
                                if (reportCreation.CustomReports.All(x => x.Status == ServerTaskStatus.Finished))
                                {
                                    serverTask.Status = ServerTaskStatus.Finished;
                                }
                            }
                        }
                        else
                        {
                            serverTask.Status = ServerTaskStatus.Finished;
                        }
                    }
                    else if (reportCreation.CustomReports != null && reportCreation.CustomReports.Count() > 1)
                    {
                        switch (reportCreation.ReportExportType)
                        {
                            case ReportExportType.Pdf:
                                fileName = reportCreation.ServerTaskName.Replace(".pdf", "");

                                break;

                            case ReportExportType.Html:
                                fileName = reportCreation.ServerTaskName.Replace(".html", "");
                                break;
                        }
                        // The archive name is stored up front, as in the Excel and CSV
                        // shared-folder branch.
                        serverTask.Name = fileName + ".zip";
                        await dbContext.SaveChangesAsync();
                        var folderPath = Path.Combine(_reportSaveDirectory, fileName);
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        switch (reportCreation.ReportExportType)
                        {
                            case ReportExportType.Pdf:
                                // In this branch folderName holds this report's file name inside
                                // the shared folder, with the fixed _1 suffix.
                                folderName = ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined, reportTemplateName) + "_1.pdf";
                                break;

                            case ReportExportType.Html:
                                folderName = ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined, reportTemplateName) + "_1.html";

                                break;
                        }
                        // Renders this report's document into the shared folder. The folder is
                        // zipped below once all custom reports are completed.
                        folderName = GetFileName(folderPath, folderName, reportCreation, dbContext, serverTask.CreatedByUserId);
                        var customReport = reportCreation.CustomReports.FirstOrDefault(x => x.ReportType == reportCreation.ReportType);
                        if (customReport != null)
                        {
                            customReport.Status = ServerTaskStatus.Finished;
                            if (reportCreation.CustomReports.All(x => x.Status == ServerTaskStatus.Finished))
                            {
                                try
                                {
                                    // The files of every report in the group are zipped together,
                                    // with the folder as the root entry of the archive.
                                    ZipFile.CreateFromDirectory(folderPath, folderPath + ".zip", CompressionLevel.Fastest, true);
                                }
                                finally
                                {
                                    if (Directory.Exists(folderPath))
                                    {
                                        Directory.Delete(folderPath, true);
                                    }
                                }
                                serverTask.Name = fileName + ".zip";
                                serverTask.Status = ServerTaskStatus.Finished;
                            }
                        }
                    }
                    else
                    {
                        // Single-document path. The PDF or HTML is written directly into the save
                        // directory.
                        folderName = GetFileName(_reportSaveDirectory, reportCreation.ServerTaskName, reportCreation, dbContext, serverTask.CreatedByUserId);
                        // The task is marked finished as soon as the document is written. A failed
                        // mail below can still change it to Failed.
                        serverTask.Status = ServerTaskStatus.Finished;
                        // As in the Excel and CSV branch, a single custom entry is marked finished
                        // so the attachment path uses the task name.
                        if (reportCreation.CustomReports != null && reportCreation.CustomReports.Count() == 1)
                        {
                            reportCreation.CustomReports.FirstOrDefault().Status = ServerTaskStatus.Finished;
                        }
                    }
                    // When the group is complete, the attachment is the archive named by the task.
                    // Otherwise it is the document that GetFileName wrote under the save folder.
                    folderName = CheckCustomReport(reportCreation.CustomReports, reportCreation.ReportType) ? Path.Combine(_reportSaveDirectory, serverTask.Name) : Path.Combine(_reportSaveDirectory, folderName);
                    var mailInformationSetting = dbContext.Settings.FirstOrDefault(x => x.Key == "MailInformation");
                    bool equalityForLoop = true;
                    if (reportCreation.CustomReports != null)
                    {
                        // Same rule as loop in the Excel and CSV branch: no list, an empty list,
                        // or a list whose entries are all finished.
                        equalityForLoop = !reportCreation.CustomReports.Any() || (reportCreation.CustomReports.All(x => x.Status == ServerTaskStatus.Finished));
                    }
                    if (mailInformationSetting != null && !string.IsNullOrEmpty(reportCreation.ReceiverInformation?.MailTo) && equalityForLoop)
                    {
                        Attachment attachment = new Attachment(folderName);
                        bool sendMailResult = await MailSender.SendAsync(reportCreation.ReceiverInformation.MailTo, reportCreation.ReceiverInformation.MailSubject, reportCreation.ReceiverInformation.MailContent, reportCreation.ReceiverInformation.CcList, reportCreation.ReceiverInformation.BccList, culture: culture, attachment);
                        serverTask.Status = sendMailResult ? ServerTaskStatus.Finished : ServerTaskStatus.Failed;
                        serverTask.ErrorMessage = culture == "en" ? @"Mail not send" : @"Mail gönderilemedi";
                    }
                }
            }
            catch (Exception exception)
            {
                // GetExceptionMessage turns the exception into text in the language derived from
                // culture. That text replaces any error message set earlier in this run.
                serverTask.ErrorMessage = weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, Valvarel.RemoteAdministrator.Extensions.LanguageExtensions.GetLanguageEnum(culture));
                // Failed is set after any status set in the try block, so a partly completed group
                // still ends this run as a failure.
                serverTask.Status = ServerTaskStatus.Failed;
            }

            // Runs after success and failure alike, storing status, name and error message. An
            // exception thrown by this save itself is not caught here and reaches the caller.
            await dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Builds the HTML from the template, substitutes every ${...} field, and writes the PDF or
        /// HTML. It returns the file name it was given, unchanged.
        /// </summary>
        private static string GetFileName(string folderPath, string fileName, ReportCreation reportCreation, ValvarelDbContext dbContext, Guid? userId)
        {
            var templateName = string.Empty;
            // The folder is created first because CreatePdf and CreateHtml write directly into it
            // and would throw on a missing folder.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // AllTypes reports use the tabular template. Every other graphical type uses the chart
            // template.
            var tempName = reportCreation.GraphicalReportType == GraphicalReportType.Undefined ? "allkindOfType.cshtml" : "graphicalReport.cshtml";
            using StreamReader reader = new StreamReader(Path.Combine(_reportTemplatesDirectory, tempName));
            // The whole template is read into memory. Its placeholders are then resolved in one
            // pass over the text.
            string htmlText = reader.ReadToEnd();
            // Each ${name} match is replaced by the string ReplaceFieldValues returns. counter and
            // isLoop keep their defaults here, so the body is built with isLoop false, unlike the
            // per-part call in PrintItAsPdf.
            htmlText = FieldPattern.Replace(htmlText, m => ReplaceFieldValues(m.Groups["name"].Value, reportCreation, dbContext, userId));
            string delay = string.Empty;

            if (reportCreation.GraphicalReportType != GraphicalReportType.Undefined)
            {
                // Graphical pages get a 10000 ms JavaScript delay so charts can finish drawing
                // before wkhtmltopdf captures the page.
                delay = @"--javascript-delay 10000 ";
            }
            // Pdf and PdfLandscape make the same call. The delay is empty for tabular reports and
            // holds the JavaScript delay for graphical ones.
            switch (reportCreation.ReportExportType)
            {
                case ReportExportType.Pdf:
                case ReportExportType.PdfLandscape:
                    CreatePdf(htmlText, fileName, folderPath, delay);
                    break;

                default:
                    break;
            }

            // Html is handled in a separate check after the switch. Excel and CSV match neither
            // case, so no file is written for them.
            if (reportCreation.ReportExportType == ReportExportType.Html)
            {
                CreateHtml(htmlText, fileName, folderPath);
            }
            return fileName;
        }

        /// <summary>
        /// If the name is not already .html, the part before ".pdf" is kept and ".html" is
        /// appended. For example, "Devices_1.pdf" becomes "Devices_1.html".
        /// </summary>
        private static void CreateHtml(string htmlText, string fileName, string folderPath)
        {
            var htmlFileName = fileName;
            // A name that already ends in .html is kept, so the Html single-document path writes
            // under the task name itself.
            if (!fileName.EndsWith(".html"))
            {
                // Split keeps the text before the first ".pdf". A name without ".pdf" is kept
                // whole, so "Report" becomes "Report.html".
                htmlFileName = fileName.Split(".pdf")[0] + ".html";
            }
            string htmlFilePath = Path.Combine(folderPath, htmlFileName);
            using StreamWriter writer = new StreamWriter(htmlFilePath);
            writer.Write(htmlText);
        }

        /// <summary>
        /// wkhtmltopdf reads from a file, so the HTML is written next to the target, converted, and
        /// then deleted. The .html name is derived from the .pdf name, as in CreateHtml.
        /// </summary>
        private static void CreatePdf(string htmlText, string fileName, string folderPath, string delay)
        {
            // Example: "Threats_0.pdf" gives the temporary file "Threats_0.html" in the same
            // folder as the target PDF.
            var htmlFileName = fileName.Split(".pdf")[0] + ".html";
            string htmlFilePath = Path.Combine(folderPath, htmlFileName);
            // The writer is closed before the converter starts, so the complete HTML is on disk
            // when the converter reads it.
            using (StreamWriter writer = new StreamWriter(htmlFilePath))
            {
                writer.Write(htmlText);
            }
            // UseShellExecute must be false to redirect standard output, and the executable is
            // started by the full path computed in Init.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = _wkHtmlToPdfPath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Each token becomes its own argument, because ArgumentList quotes entries one by one.
            // Passing "--javascript-delay 10000" as a single entry would arrive as one argument.
            // An empty delay adds nothing.
            foreach (var delayArgument in (delay ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                processStartInfo.ArgumentList.Add(delayArgument);
            }
            // For a graphical report the full argument list is: --javascript-delay, 10000,
            // --footer-center, [page]/[topage], the HTML path, then the PDF path. A tabular report
            // omits the first two.
            processStartInfo.ArgumentList.Add("--footer-center");
            // wkhtmltopdf replaces [page] and [topage] with the current page number and the total
            // page count.
            processStartInfo.ArgumentList.Add("[page]/[topage]");
            // Input and output paths go last, in that order, after all options.
            processStartInfo.ArgumentList.Add(htmlFilePath);
            // The PDF takes the given fileName inside folderPath, which is the name the callers
            // zip or attach.
            processStartInfo.ArgumentList.Add(Path.Combine(folderPath, fileName));
            using (Process process = Process.Start(processStartInfo))
            {
                // Waits for the converter to exit so the PDF is complete before the temporary HTML
                // is deleted and before any zipping or mailing.
                process.WaitForExit();
            }
            // The temporary HTML is removed once the converter has exited, so only the converter's
            // output stays in the folder.
            File.Delete(htmlFilePath);
        }

        /// <summary>
        /// Writes a header line of column names, then one line per row, comma-separated and UTF-8
        /// encoded. Closing the writer also closes the passed file stream.
        /// </summary>
        public static void CreateCsv(DataTable dataTableForCves, FileStream fileStream)
        {
            // Encoding.UTF8 writes a byte order mark at the start of the stream, ahead of the
            // header line.
            StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8);

            // Writing a DataColumn prints its ColumnName. Columns added with an empty name carry
            // DataTable's default names such as Column1, so those names appear in the header line.
            for (int i = 0; i < dataTableForCves.Columns.Count; i++)
            {
                // add seperator
                streamWriter.Write(dataTableForCves.Columns[i]);
                if (i < dataTableForCves.Columns.Count - 1)
                    streamWriter.Write(",");
            }
            // append new line
            streamWriter.Write(streamWriter.NewLine);
            // Rows are written in the order they were added. Each field is read by index, so every
            // line has exactly as many fields as the table has columns.
            foreach (DataRow dataRow in dataTableForCves.Rows)
            {
                for (var i = 0; i < dataTableForCves.Columns.Count; i++)
                {
                    // add separator
                    if (!Convert.IsDBNull(dataRow[i]))
                    {
                        var cellValue = dataRow[i].ToString();
                        // Values containing a comma, a double quote or a line break are wrapped in
                        // double quotes, with inner quotes doubled, so they stay in one field.
                        if (cellValue.Contains(',') || cellValue.Contains('"') || cellValue.Contains('\n') || cellValue.Contains('\r'))
                        {
                            // Example: the value He said "hi", ok is written as "He said ""hi"",
                            // ok" so the comma and quotes stay inside one field.
                            cellValue = string.Format("\"{0}\"", cellValue.Replace("\"", "\"\""));
                            streamWriter.Write(cellValue);
                        }
                        else
                        {
                            // Values without special characters are written as their ToString
                            // text, without quotes.
                            streamWriter.Write(dataRow[i].ToString());
                        }
                    }
                    // Example: a row of a, DBNull and b,c over three columns is written as
                    // a,,"b,c".
                    if (i < dataTableForCves.Columns.Count - 1)
                        streamWriter.Write(",");
                }
                // append new line
                streamWriter.Write(streamWriter.NewLine);
            }
            streamWriter.Close();
        }

        /// <summary>
        /// True only when the list holds an entry of this report type and every entry is completed.
        /// A null list returns false.
        /// </summary>
        internal static bool CheckCustomReport(List<CustomReport> customReports, ReportType reportType)
        {
            // Example: entries Devices Finished and Agents Finished with reportType Agents give
            // true. The same list with Agents Waiting gives false, and so does reportType Threats,
            // since no entry has that type.
            var customReport = customReports != null ? customReports.FirstOrDefault(x => x.ReportType == reportType) : null;
            if (customReport != null && customReports.All(x => x.Status == ServerTaskStatus.Finished))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes parts numbered from 0 into folderPath. The do/while always writes at least one
        /// part. It continues while ReportCounter reports rows beyond the parts written so far. For
        /// PDF and HTML, rows are paged through PDFExporter via the counter.
        /// </summary>
        private static void PrintItPartly(int totalCount, ValvarelDbContext dbContext, ReportCreation reportCreation, string folderPath, string culture, string reportTemplateName = "", Guid? id = null)
        {
            // Parts are numbered from 0, so the first file is name_0. The shared-folder branches
            // in BeginReportCreation use _1 instead.
            int counter = 0;
            if (reportCreation.ReportExportType == ReportExportType.Excel)
            {
                do
                {
                    // The generated name here leaves out the template name, unlike the
                    // shared-folder file names built in BeginReportCreation.
                    var xlsxFileName = $"{ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined)}_{counter}.xlsx";
                    // isThereLoop true makes the writer page its query by counter, so each file
                    // holds only one part of the rows.
                    PrintItAsExcelAndCsv(folderPath, xlsxFileName, counter, reportCreation, dbContext, true, culture, id);
                    counter++;
                } while (totalCount - ReportCounter.OneHundredThousandByCounter(counter) > 0);
            }
            else if (reportCreation.ReportExportType == ReportExportType.Csv)
            {
                do
                {
                    var xlsxFileName = $"{ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined)}_{counter}.csv";
                    PrintItAsExcelAndCsv(folderPath, xlsxFileName, counter, reportCreation, dbContext, true, culture, id);
                    counter++;
                } while (totalCount - ReportCounter.OneHundredThousandByCounter(counter) > 0);
            }
            else
            {
                do
                {
                    // PrintItAsPdf builds its own file name from the report type and the counter,
                    // so the folder is the only location it receives.
                    PrintItAsPdf(folderPath, counter, reportCreation, dbContext, id);
                    counter++;
                } while (totalCount - ReportCounter.TenThousandByCounter(counter) > 0);
            }

            // With custom reports, zipping waits until the last one completes. Until then the
            // folder is left in place for the others to add their files.
            if (reportCreation.CustomReports != null)
            {
                var customReport = reportCreation.CustomReports.FirstOrDefault(x => x.ReportType == reportCreation.ReportType);
                // A list with no entry of this type leaves the folder as it is, without zipping or
                // deleting it.
                if (customReport == null)
                {
                    return;
                }
                else
                {
                    customReport.Status = ServerTaskStatus.Finished;
                    // Returning here keeps the folder in place for the group's remaining reports.
                    // The run that finishes the last entry zips it.
                    if (!CheckCustomReport(reportCreation.CustomReports, reportCreation.ReportType))
                    {
                        return;
                    }
                }
            }
            // The folder is deleted after zipping, so only the archive remains.
            ZipFile.CreateFromDirectory(folderPath, folderPath + ".zip", CompressionLevel.Fastest, true);
            Directory.Delete(folderPath, true);
        }

        /// <summary>
        /// Builds one Excel or CSV file. When isThereLoop is true, counter selects which page of
        /// rows this part holds. FileMode.Create replaces any file already at that path.
        /// </summary>
        private static void PrintItAsExcelAndCsv(string folderPath, string fileName, int counter, ReportCreation reportCreation, ValvarelDbContext dbContext, bool isThereLoop, string culture, Guid? id = null)
        {
            // The file is created here, before any query runs. The using declaration closes the
            // stream when the method ends, after CreateCsv or the workbook has written to it.
            using var xlsxFileStream = new FileStream(Path.Combine(folderPath, fileName), FileMode.Create, FileAccess.Write);

            // The workbook is built entirely in memory. It is written to the stream only at the
            // end, and only for Excel output.
            IWorkbook workbook = new XSSFWorkbook();
            // The sheet is named after the report type in the request's culture, without the
            // template name.
            ISheet sheet = workbook.CreateSheet(ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined));
            // excelRow starts as row 0 and is replaced by each new row as the sheet grows. Later
            // code always creates a fresh row before writing cells.
            IRow excelRow = sheet.CreateRow(0);
            DataRow workRow;
            // rowIndex is the next sheet row to write. It starts at 1 after the header row, or at
            // 2 when a filtered-groups line takes row 0 and the headers move to row 1.
            int rowIndex = 1;

            // The Excel form of the description is requested for both formats. For CSV it goes
            // into the workbook, which is never written, so only Excel files show it.
            string filteredGroupsName = ReportDescriptionHelper.GetFilteredGroupsName(reportCreation, ReportExportType.Excel);
            if (!string.IsNullOrEmpty(filteredGroupsName))
            {
                excelRow.CreateCell(0).SetCellValue(filteredGroupsName);
                excelRow = sheet.CreateRow(1);
                rowIndex = 2;
            }
            // The per-request column set for this report type, if there is one. It also drives the
            // header titles requested below.
            var reportColumsInfo = reportCreation.ReportColumnsInfo != null ? reportCreation.ReportColumnsInfo.FirstOrDefault(x => x.ReportType.GetReportType() == reportCreation.ReportType) : null;
            List<ReportColumnName> columns = reportColumsInfo?.Columns;
            // With no per-request column selection, the default column list for this report type
            // is used.
            if (columns == null)
            {
                columns = ReportsTitleTemplate.ColumnNamesEn.Where(x => x.ReportType == reportCreation.ReportType).Select(x => x.ReportColumnName).ToList();
            }
            DataTable dataTableForCsv = new DataTable();
            if (reportCreation.ReportType != ReportType.HardwaresOnDevices || reportCreation.ReportType != ReportType.ThreatDetails)
            {
                // Header titles come from the column set and the culture. They become DataTable
                // columns for CSV, or cells of the header row for Excel.
                List<string> onlyHeaders = ReportsTitleTemplate.GetOnlyHeaders<List<string>>(reportCreation.ReportType, ReportExportType.Excel, reportColumsInfo, reportCreation.Culture);
                int headerCounter = 0;
                // CSV headers become DataTable column names, which CreateCsv writes as the first
                // line. Excel headers go straight into the header row.
                if (reportCreation.ReportExportType == ReportExportType.Csv)
                {
                    foreach (var item in onlyHeaders)
                    {
                        // Columns are typed as string, so values assigned to rows later, such as
                        // counts or times, are stored as text.
                        dataTableForCsv.Columns.Add(item, typeof(string));
                    }
                }
                else
                {
                    foreach (var item in onlyHeaders)
                    {
                        // Header cells start at column 0 of the header row, which is row 1 when a
                        // filtered-groups line takes row 0.
                        excelRow.CreateCell(headerCounter).SetCellValue(item);
                        headerCounter++;
                    }
                }
            }
            // Computed once per file; only the 30-day threat report uses it.
            var thirtyDaysAgo = GeneralVariables.GetThirtyDaysAgo();
            switch (reportCreation.ReportType)
            {
                case ReportType.ContinuingThreatsInReport:
                    // For this report type the query is SQL text, so the paging clause is appended
                    // as a string instead of composing LINQ.
                    var query = GetReportQuery.Get<string>(reportCreation, dbContext);
                    // Raw SQL reports page by appending the clause that ExpressionHelper builds
                    // from the given ordering column and the part index.
                    query += ExpressionHelper.LoopIt("ReportCount", counter, isThereLoop);
                    // GetModelFromQuery runs the SQL and maps each result row to a ThreatDto,
                    // which the reflection fillers then read by property name.
                    var continuingThreats = dbContext.Database.GetModelFromQuery<ThreatDto>(query);
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in continuingThreats)
                        {
                            workRow = dataTableForCsv.NewRow();
                            // The DataTable row is filled by column position in the order of
                            // columns, which is also the order of the header titles.
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in continuingThreats)
                        {
                            // Each item gets the next sheet row, and rowIndex then moves on. The
                            // starting value depends on whether a filtered-groups line was
                            // written.
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.ThreatsSeenLast24Hours:
                    var query2 = GetReportQuery.Get<string>(reportCreation, dbContext);
                    // Paged on LastSeenTime rather than ReportCount, so parts follow the last-seen
                    // order.
                    query2 += ExpressionHelper.LoopIt("LastSeenTime", counter, isThereLoop);
                    var modelForLastSeenTimeTwo4Hours = dbContext.Database.GetModelFromQuery<ThreatDto>(query2);
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in modelForLastSeenTimeTwo4Hours)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in modelForLastSeenTimeTwo4Hours)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.ThreatsSeenLast7Days:
                    var query3 = GetReportQuery.Get<string>(reportCreation, dbContext);
                    query3 += ExpressionHelper.LoopIt("LastSeenTime", counter, isThereLoop);
                    var modelForLastSeenTimeSeven = dbContext.Database.GetModelFromQuery<ThreatDto>(query3);
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in modelForLastSeenTimeSeven)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in modelForLastSeenTimeSeven)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.ThreatDetails:
                case ReportType.ThreatByAgentsInDetail:
                    {
                        // The original type is saved so it can be restored after the FileThreats
                        // query is borrowed below.
                        var currentReportType = reportCreation.ReportType;
                        var rawQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                        IEnumerable<ThreatDto> dtoModel = null;
                        // Any() on a string is true when it has at least one character, so an
                        // empty query text skips the first result set.
                        if (rawQuery.Any())
                        {
                            dtoModel = dbContext.Database.GetModelFromQuery<ThreatDto>(rawQuery);
                        }
                        // ReportType is switched temporarily so GetReportQuery builds the
                        // device-threats query. It is restored below, and the checks after that
                        // point depend on the restored value.
                        reportCreation.ReportType = ReportType.FileThreats;
                        // Built while ReportType is FileThreats, so this is the device-threats SQL
                        // rather than the detail query.
                        var rsecondRawQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                        // The first result set is combined with the device-threats results. If the
                        // first is null or empty, the second is used alone.
                        if (rsecondRawQuery.Any() && dtoModel != null && dtoModel.Any())
                        {
                            // LINQ Union runs in memory over both result sets and drops elements
                            // that compare equal under the element type's default equality.
                            dtoModel = dtoModel.Union(dbContext.Database.GetModelFromQuery<ThreatDto>(rsecondRawQuery));
                        }
                        else if (rsecondRawQuery.Any())
                        {
                            dtoModel = dbContext.Database.GetModelFromQuery<ThreatDto>(rsecondRawQuery);
                        }
                        // Paging applies to the combined set after the union, not to each query
                        // separately.
                        dtoModel = dtoModel.LoopIt(counter, isThereLoop);
                        reportCreation.ReportType = currentReportType;

                        // ThreatDetails writes a block per threat, while ThreatByAgentsInDetail
                        // writes flat rows through the column reflection in the else branch.
                        if (reportCreation.ReportType == ReportType.ThreatDetails)
                        {
                            // Only threats selected in the request are kept. Each one is followed
                            // by a header line and one line per agent that reported it.
                            dtoModel = dtoModel.Where(x => reportCreation.SelectedThreats.Contains(x.Id));
                            var obj = ReportsTitleTemplate.GetOnlyHeaders<List<string>>(ReportType.ThreatDetails, ReportExportType.Html, reportColumsInfo, reportCreation.Culture);
                            if (dtoModel != null && dtoModel.Any())
                            {
                                // These labels are Turkish only for the Turkish culture; any other
                                // culture gets the English labels.
                                string iDeviceName = reportCreation.Culture == Models.Language.Turkish ? "Cihaz Adı" : "DeviceName";
                                string iLocation = reportCreation.Culture == Models.Language.Turkish ? "Konum" : "Location";
                                string iIp = reportCreation.Culture == Models.Language.Turkish ? "IP Adresi" : "IP Address";
                                string reportCountHeader = reportCreation.Culture == Models.Language.Turkish ? "Raporlanma Sayısı" : "Report Count";
                                string firstSeenHeader = reportCreation.Culture == Models.Language.Turkish ? "İlk Görülme Zamanı (UTC)" : "First Seen Time (UTC)";
                                string lastSeenHeader = reportCreation.Culture == Models.Language.Turkish ? "Son Görülme Zamanı (UTC)" : "Last Seen Time (UTC)";
                                if (reportCreation.ReportExportType == ReportExportType.Csv)
                                {
                                    // The header columns may be fewer than four, so four extra
                                    // columns are added to make indexes 0 to 3 writable.
                                    dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                                    // DataTable gives these empty-named columns default names such
                                    // as Column1, so those names appear in the CSV header line
                                    // after any template headers.
                                    dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                                    dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                                    dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                                }
                                // Each threat triggers its own agent query and, for each agent, a
                                // device lookup and two log queries, so run time grows with
                                // threats times agents.
                                foreach (var threat in dtoModel)
                                {
                                    // Agents are collected from both URL and file scan logs. The
                                    // union removes agents that appear in both.
                                    var agentId = dbContext.UrlScanLogEntries.Where(x => threat.Id == x.ThreatId).Select(x => x.AgentId);
                                    agentId = agentId.Union(dbContext.FileScanLogEntries.Where(x => threat.Id == x.ThreatId).Select(x => x.AgentId));
                                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                                    {
                                        var workRowThreat = dataTableForCsv.NewRow();
                                        // The threat line holds the name, first seen time and last
                                        // seen time, with an empty fourth field to fill the row.
                                        workRowThreat[0] = threat.Name;
                                        workRowThreat[1] = threat.FirstSeenTime;
                                        workRowThreat[2] = threat.LastSeenTime;
                                        workRowThreat[3] = string.Empty;
                                        dataTableForCsv.Rows.Add(workRowThreat);
                                        // A sub-header row of four localized labels precedes the
                                        // agent lines for this threat.
                                        var workRowDevice = dataTableForCsv.NewRow();
                                        workRowDevice[0] = iDeviceName;
                                        workRowDevice[1] = iLocation;
                                        workRowDevice[2] = iIp;
                                        workRowDevice[3] = reportCountHeader;
                                        dataTableForCsv.Rows.Add(workRowDevice);
                                    }
                                    else
                                    {
                                        excelRow = sheet.CreateRow(rowIndex);
                                        // String interpolation formats the times with the current
                                        // culture, so Excel shows them as text, not as date cells.
                                        excelRow.CreateCell(0).SetCellValue($"{threat.Name}");
                                        excelRow.CreateCell(1).SetCellValue($"{threat.FirstSeenTime}");
                                        excelRow.CreateCell(2).SetCellValue($"{threat.LastSeenTime}");
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(0).SetCellValue($"{iDeviceName}");
                                        excelRow.CreateCell(1).SetCellValue($"{iLocation}");
                                        excelRow.CreateCell(2).SetCellValue($"{iIp}");
                                        excelRow.CreateCell(3).SetCellValue($"{reportCountHeader}");
                                        rowIndex++;
                                    }
                                    foreach (var item in agentId)
                                    {
                                        // The agent's device is loaded through Include, so its
                                        // name and address are available without another query.
                                        var deviceName = dbContext.Agents.Include(x => x.Device).FirstOrDefault(x => x.Id == item).Device;
                                        var name = deviceName.Name;
                                        // A leading "-" is wrapped in single quotes so spreadsheet
                                        // programs do not read the name as a formula.
                                        if (name.StartsWith("-"))
                                        {
                                            name = name.Replace(name, "'" + name + "'");
                                        }
                                        // Both log queries are filtered by agent and threat. They
                                        // run against the database each time they are counted or
                                        // read below.
                                        var fileScanLogEntry = dbContext.FileScanLogEntries.Where(x => x.AgentId == item && threat.Id == x.ThreatId).Distinct();
                                        var urlScanLogEntry = dbContext.UrlScanLogEntries.Where(x => x.AgentId == item && threat.Id == x.ThreatId).Distinct();
                                        // File scan entries take precedence. When there are none,
                                        // the location shows a localized URL-threat label and the
                                        // count comes from URL scan entries.
                                        var location = fileScanLogEntry.Count() != 0 ? fileScanLogEntry.FirstOrDefault().Location : culture == "en" ? "URL Thread" : "URL Tehditi";
                                        // Example: three file scan entries give a count of 3. No
                                        // file entries and two URL entries give 2.
                                        var reportCount = fileScanLogEntry.Count() != 0 ? fileScanLogEntry.Count() : urlScanLogEntry.Count();

                                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                                        {
                                            var workRowThreat = dataTableForCsv.NewRow();
                                            workRowThreat[0] = name;
                                            workRowThreat[1] = location;
                                            workRowThreat[2] = deviceName.HostAddressIpAddress;
                                            workRowThreat[3] = reportCount;
                                            dataTableForCsv.Rows.Add(workRowThreat);
                                        }
                                        else
                                        {
                                            excelRow = sheet.CreateRow(rowIndex);
                                            excelRow.CreateCell(0).SetCellValue($"{name}");
                                            excelRow.CreateCell(1).SetCellValue($"{location}");
                                            excelRow.CreateCell(2).SetCellValue($"{deviceName.HostAddressIpAddress}");
                                            // The count is written as a numeric cell rather than
                                            // as text.
                                            excelRow.CreateCell(3).SetCellValue(reportCount);
                                            rowIndex++;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (dtoModel != null && dtoModel.Any())
                            {
                                // Sorting by report count happens after paging, so the order
                                // applies within this part only.
                                dtoModel = dtoModel.OrderByDescending(x => x.ReportCount);
                                if (reportCreation.ReportExportType == ReportExportType.Csv)
                                {
                                    foreach (var item in dtoModel)
                                    {
                                        workRow = dataTableForCsv.NewRow();
                                        GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                        dataTableForCsv.Rows.Add(workRow);
                                    }
                                }
                                else
                                {
                                    foreach (var item in dtoModel)
                                    {
                                        excelRow = sheet.CreateRow(rowIndex);
                                        GetStringByColumnNameExcel(columns, item, excelRow);
                                        rowIndex++;
                                    }
                                }
                            }
                        }
                        break;
                    }

                case ReportType.TopThreats:
                    {
                        var query4 = GetReportQuery.Get<string>(reportCreation, dbContext);
                        IEnumerable<ThreatDto> allThreats = null;
                        if (query4.Any())
                        {
                            allThreats = dbContext.Database.GetModelFromQuery<ThreatDto>(query4);
                        }
                        // Borrows the FileThreats query as in the detail case. The type is set
                        // back to TopThreats before any rows are written.
                        reportCreation.ReportType = ReportType.FileThreats;
                        var rsecondRawQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                        if (rsecondRawQuery.Any() && allThreats != null && allThreats.Any())
                        {
                            allThreats = allThreats.Union(dbContext.Database.GetModelFromQuery<ThreatDto>(rsecondRawQuery));
                        }
                        else if (rsecondRawQuery.Any())
                        {
                            allThreats = dbContext.Database.GetModelFromQuery<ThreatDto>(rsecondRawQuery);
                        }
                        reportCreation.ReportType = ReportType.TopThreats;
                        if (allThreats != null && allThreats.Any())
                        {
                            // Only the ten threats with the highest report count are written, so
                            // this report has no paging.
                            allThreats = allThreats.OrderByDescending(x => x.ReportCount).Take(10);
                            if (reportCreation.ReportExportType == ReportExportType.Csv)
                            {
                                foreach (var item in allThreats)
                                {
                                    workRow = dataTableForCsv.NewRow();
                                    GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                    dataTableForCsv.Rows.Add(workRow);
                                }
                            }
                            else
                            {
                                foreach (var item in allThreats)
                                {
                                    excelRow = sheet.CreateRow(rowIndex);
                                    GetStringByColumnNameExcel(columns, item, excelRow);
                                    rowIndex++;
                                }
                            }
                        }
                        break;
                    }

                case ReportType.ThreatsBehaviourLogs:
                case ReportType.ThreatsBehaviourLogsInDetail:
                    // Ordered newest first by DetectedAt before paging, so consecutive parts
                    // follow the detection timeline.
                    var ThreatsBehaviourLogsInDetail = ExpressionHelper.LoopIt(GetReportQuery.Get<IQueryable<ThreatLog>>(reportCreation, dbContext).OrderByDescending(x => x.DetectedAt), counter, isThereLoop);
                    // Columns that need formatting are taken out of the reflected list and written
                    // after it, at index columns.Count.
                    bool hasAgentTypeColumn = columns.Any(x => x == ReportColumnName.AgentType);
                    if (hasAgentTypeColumn)
                    {
                        // Removing the column from the reflected list keeps the remaining
                        // reflected values contiguous from index 0.
                        columns = columns.Where(x => x != ReportColumnName.AgentType).ToList();
                    }
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in ThreatsBehaviourLogsInDetail)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            if (hasAgentTypeColumn)
                            {
                                // Example: with three remaining reflected columns, the agent type
                                // lands at index 3.
                                workRow[columns.Count()] = item.AgentType.GetNameString();
                            }
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in ThreatsBehaviourLogsInDetail)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            if (hasAgentTypeColumn)
                            {
                                // Excel uses the same index as CSV: the cell right after the
                                // reflected columns.
                                excelRow.CreateCell(columns.Count()).SetCellValue(item.AgentType.GetNameString());
                            }
                            rowIndex++;
                        }
                        break;
                    }
                    break;

                case ReportType.ThreatsLast30Days:
                    {
                        var query4 = GetReportQuery.Get<string>(reportCreation, dbContext);
                        IEnumerable<ThreatDto> allThreats = null;
                        if (query4.Any())
                        {
                            allThreats = dbContext.Database.GetModelFromQuery<ThreatDto>(query4);
                        }
                        // The 30-day file threats query supplies the second result set here
                        // instead of FileThreats.
                        reportCreation.ReportType = ReportType.FileThreatsLast30Days;
                        var rsecondRawQuery = GetReportQuery.Get<string>(reportCreation, dbContext);
                        if (rsecondRawQuery.Any() && allThreats != null && allThreats.Any())
                        {
                            allThreats = allThreats.Union(dbContext.Database.GetModelFromQuery<ThreatDto>(rsecondRawQuery));
                        }
                        else if (rsecondRawQuery.Any())
                        {
                            allThreats = dbContext.Database.GetModelFromQuery<ThreatDto>(rsecondRawQuery);
                        }
                        reportCreation.ReportType = ReportType.ThreatsLast30Days;
                        if (allThreats != null && allThreats.Any())
                        {
                            // Rows are kept only when last seen after the cutoff from
                            // GetThirtyDaysAgo, newest first. Paging applies after the filter.
                            allThreats = allThreats.Where(x => x.LastSeenTime > thirtyDaysAgo).OrderByDescending(x => x.LastSeenTime);
                            allThreats = allThreats.LoopIt(counter, isThereLoop);
                            if (reportCreation.ReportExportType == ReportExportType.Csv)
                            {
                                foreach (var item in allThreats)
                                {
                                    workRow = dataTableForCsv.NewRow();
                                    GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                    dataTableForCsv.Rows.Add(workRow);
                                }
                            }
                            else
                            {
                                foreach (var item in allThreats)
                                {
                                    excelRow = sheet.CreateRow(rowIndex);
                                    GetStringByColumnNameExcel(columns, item, excelRow);
                                    rowIndex++;
                                }
                            }
                        }
                        break;
                    }

                case ReportType.NeedUpdate:
                    {
                        // Agents are included so the version lookup below reads loaded agents for
                        // each device on the page.
                        var devicesNeedingUpdate = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).OrderByDescending(x => x.LastSeenTime);
                        var pagedDevices = ExpressionHelper.LoopIt(devicesNeedingUpdate, counter, isThereLoop);
                        // The database version is read from an agent, not from Device, so the
                        // column is taken out of the reflected list and written after it.
                        bool ifContainsColumnNameDatabaseVersion = columns.Any(x => x == ReportColumnName.DatabaseVersion);
                        if (ifContainsColumnNameDatabaseVersion)
                        {
                            columns = columns.Where(x => x != ReportColumnName.DatabaseVersion).ToList();
                        }
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in pagedDevices)
                            {
                                // The value falls back to "0" when the device has no agent with a
                                // matching DeviceId.
                                string antivirusDatabaseVersion = item.Agents.FirstOrDefault(x => x.DeviceId == item.Id)?.AntivirusDatabaseVersion ?? "0";
                                workRow = dataTableForCsv.NewRow();
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                if (ifContainsColumnNameDatabaseVersion)
                                {
                                    // Example: remaining columns Name and LastSeenTime put the
                                    // version at index 2.
                                    workRow[columns.Count()] = antivirusDatabaseVersion;
                                }
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in pagedDevices)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                string antivirusDatabaseVersion = item.Agents.FirstOrDefault(x => x.DeviceId == item.Id)?.AntivirusDatabaseVersion ?? "0";
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                if (ifContainsColumnNameDatabaseVersion)
                                {
                                    excelRow.CreateCell(columns.Count()).SetCellValue(antivirusDatabaseVersion);
                                }
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.Agents:
                    // Ordered newest first by LastSeenTime before paging.
                    IQueryable<Agent> agents = GetReportQuery.Get<IQueryable<Agent>>(reportCreation, dbContext).OrderByDescending(x => x.LastSeenTime);

                    agents = agents.LoopIt(counter, isThereLoop);

                    bool hasStateColumn = columns.Any(x => x == ReportColumnName.State);
                    // Type and State both need formatting through GetNameString or GetName, so
                    // both are removed from the reflected list below.
                    bool hasTypeColumn = columns.Any(x => x == ReportColumnName.Type);

                    if (hasStateColumn)
                    {
                        columns = columns.Where(x => x != ReportColumnName.State).ToList();
                    }
                    if (hasTypeColumn)
                    {
                        columns = columns.Where(x => x != ReportColumnName.Type).ToList();
                    }

                    // The agent type takes column 0, so the reflected columns start at 1 when it
                    // is present. The state always goes last, after the reflected columns plus
                    // that offset.
                    int typeColumnOffset = hasTypeColumn ? 1 : 0;
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        // Example: columns Name, LastSeenTime, State, Type become Name,
                        // LastSeenTime. The type goes to index 0, the reflected values to 1 and 2,
                        // and the state to 2 + 1 = 3.
                        int agentTypeColumn = 0;
                        foreach (var item in agents)
                        {
                            workRow = dataTableForCsv.NewRow();
                            if (hasTypeColumn)
                            {
                                workRow[agentTypeColumn] = item.Type.GetNameString();
                            }
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType, startValue: agentTypeColumn + typeColumnOffset);
                            if (hasStateColumn)
                            {
                                workRow[columns.Count() + typeColumnOffset] = item.State.GetName(reportCreation.Culture);
                            }
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        int agentTypeColumn = 0;
                        foreach (var item in agents)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            if (hasTypeColumn)
                            {
                                excelRow.CreateCell(agentTypeColumn).SetCellValue(item.Type.GetNameString());
                            }
                            GetStringByColumnNameExcel(columns, item, excelRow, cellValue: agentTypeColumn + typeColumnOffset);
                            if (hasStateColumn)
                            {
                                excelRow.CreateCell(columns.Count() + typeColumnOffset).SetCellValue(item.State.GetName(reportCreation.Culture));
                            }
                            rowIndex++;
                        }
                        break;
                    }

                    break;

                case ReportType.ServerTasks:
                    // The id of the task's creator is passed to the query along with the request.
                    IQueryable<ServerTask> serverTasks = GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, id).OrderByDescending(x => x.ModificationTime);

                    serverTasks = serverTasks.LoopIt(counter, isThereLoop);

                    bool hasStatusColumn = columns.Any(x => x == ReportColumnName.Status);
                    bool hasTaskTypeColumn = columns.Any(x => x == ReportColumnName.Type);

                    if (hasStatusColumn)
                    {
                        columns = columns.Where(x => x != ReportColumnName.Status).ToList();
                    }
                    if (hasTaskTypeColumn)
                    {
                        columns = columns.Where(x => x != ReportColumnName.Type).ToList();
                    }

                    // The status goes right after the reflected columns. The type follows it, one
                    // column further along when the status is present.
                    int statusColumnOffset = hasStatusColumn ? 1 : 0;
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in serverTasks)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            if (hasStatusColumn)
                            {
                                // Example: columns Name, Status, Type reduce to Name. Name goes to
                                // 0, status to 1, type to 1 + 1 = 2. Without Status, the type
                                // moves to 1.
                                workRow[columns.Count()] = item.Status.GetName(reportCreation.Culture);
                            }
                            if (hasTaskTypeColumn)
                            {
                                workRow[columns.Count() + statusColumnOffset] = item.Type.GetName(reportCreation.Culture);
                            }
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in serverTasks)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            if (hasStatusColumn)
                            {
                                excelRow.CreateCell(columns.Count()).SetCellValue(item.Status.GetName(reportCreation.Culture));
                            }
                            if (hasTaskTypeColumn)
                            {
                                excelRow.CreateCell(columns.Count() + statusColumnOffset).SetCellValue(item.Type.GetName(reportCreation.Culture));
                            }
                            rowIndex++;
                        }
                        break;
                    }

                    break;

                case ReportType.ServerTasksLast30Days:
                    // Same query form and column layout as ServerTasks; only the report type
                    // passed to GetReportQuery differs.
                    IQueryable<ServerTask> serverTasksInGroup = GetReportQuery.Get<IQueryable<ServerTask>>(reportCreation, dbContext, id).OrderByDescending(x => x.ModificationTime);

                    serverTasksInGroup = serverTasksInGroup.LoopIt(counter, isThereLoop);

                    bool hasServerTaskStatusColumn = columns.Any(x => x == ReportColumnName.Status);
                    bool hasServerTaskTypeColumn = columns.Any(x => x == ReportColumnName.Type);

                    if (hasServerTaskStatusColumn)
                    {
                        columns = columns.Where(x => x != ReportColumnName.Status).ToList();
                    }
                    if (hasServerTaskTypeColumn)
                    {
                        columns = columns.Where(x => x != ReportColumnName.Type).ToList();
                    }

                    int serverTaskStatusColumnOffset = hasServerTaskStatusColumn ? 1 : 0;
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        // serverTaskStatusColumn stays 0, so these indexes match the ServerTasks
                        // layout.
                        int serverTaskStatusColumn = 0;
                        foreach (var item in serverTasksInGroup)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            if (hasServerTaskStatusColumn)
                            {
                                workRow[columns.Count() + serverTaskStatusColumn] = item.Status.GetName(reportCreation.Culture);
                            }
                            if (hasServerTaskTypeColumn)
                            {
                                workRow[columns.Count() + serverTaskStatusColumn + serverTaskStatusColumnOffset] = item.Type.GetName(reportCreation.Culture);
                            }
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in serverTasksInGroup)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            if (hasServerTaskStatusColumn)
                            {
                                excelRow.CreateCell(columns.Count()).SetCellValue(item.Status.GetName(reportCreation.Culture));
                            }
                            if (hasServerTaskTypeColumn)
                            {
                                excelRow.CreateCell(columns.Count() + serverTaskStatusColumnOffset).SetCellValue(item.Type.GetName(reportCreation.Culture));
                            }
                            rowIndex++;
                        }
                        break;
                    }

                    break;

                case ReportType.ComputersNotConnectedMoreThan10Days:
                    DateTime tenDaysTime = GeneralVariables.GetTenDaysAgo();
                    // Lists devices with at least one agent that were last seen before the cutoff
                    // from GetTenDaysAgo.
                    IQueryable<Device> modelForNotAgentsComputer = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).Where(x => x.LastSeenTime < tenDaysTime && x.Agents.Any()).OrderByDescending(x => x.LastSeenTime);
                    // Paged after the filter and ordering, so every part holds only devices that
                    // have agents and were last seen before the cutoff.
                    modelForNotAgentsComputer = modelForNotAgentsComputer.LoopIt(counter, isThereLoop);
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in modelForNotAgentsComputer)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in modelForNotAgentsComputer)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.LastConnection:

                    // Only counts are read from this query. Each Count below runs as its own query
                    // against it.
                    var datetime = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).Include(x => x.Agents).Where(x => x.Agents.Any()).AsNoTracking();
                    var oneDayTime = GeneralVariables.GetOneDayAgo();
                    var fourteenDaysTime = GeneralVariables.GetFourTeenDaysAgo();
                    List<DeviceLastConnectionDto> devicesLastConnection = new List<DeviceLastConnectionDto>();

                    // Three non-overlapping buckets, each covering every device with an agent:
                    // seen since the one-day cutoff, seen between the fourteen-day and one-day
                    // cutoffs, and older than fourteen days. Rows are sorted by count, largest
                    // first.
                    long oneDayCount = datetime.Count(x => x.LastSeenTime >= oneDayTime);
                    devicesLastConnection.Add(new DeviceLastConnectionDto() { Type = DeviceLastConnectionType.OneDay, Count = oneDayCount });
                    long fourteenDaysCount = datetime.Count(x => x.LastSeenTime >= fourteenDaysTime && x.LastSeenTime < oneDayTime);
                    devicesLastConnection.Add(new DeviceLastConnectionDto() { Type = DeviceLastConnectionType.FourteenDays, Count = fourteenDaysCount });
                    long moreThanFourteenDaysCount = datetime.Count(x => x.LastSeenTime < fourteenDaysTime);
                    devicesLastConnection.Add(new DeviceLastConnectionDto() { Type = DeviceLastConnectionType.MoreThanFourteenDays, Count = moreThanFourteenDaysCount });
                    // OrderByDescending is stable, so equal counts keep the order OneDay,
                    // FourteenDays, MoreThanFourteenDays.
                    var devices = devicesLastConnection.OrderByDescending(x => x.Count);
                    bool type = columns.Any(x => x == ReportColumnName.Type);
                    int deviceCounter = 0;
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in devices)
                        {
                            workRow = dataTableForCsv.NewRow();
                            deviceCounter = 0;
                            // The type goes in column 0 when selected. The count then shifts to
                            // column 1.
                            if (type && columns.Contains(ReportColumnName.Type))
                            {
                                workRow[deviceCounter] = item.Type.GetName(reportCreation.Culture);
                                deviceCounter++;
                            }
                            if (columns.Contains(ReportColumnName.Count))
                            {
                                // Example: with only Count selected, the count goes to column 0;
                                // with Type and Count, it goes to column 1.
                                workRow[deviceCounter] = item.Count;
                            }
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in devices)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            deviceCounter = 0;
                            if (type && columns.Contains(ReportColumnName.Type))
                            {
                                excelRow.CreateCell(deviceCounter).SetCellValue(item.Type.GetName(reportCreation.Culture));
                                deviceCounter++;
                            }
                            if (columns.Contains(ReportColumnName.Count))
                            {
                                excelRow.CreateCell(deviceCounter).SetCellValue(item.Count);
                            }
                            rowIndex++;
                        }
                        break;
                    }

                    break;

                case ReportType.OperatingSystems:
                    {
                        // Grouping happens in the query, and each group is reduced to its key and
                        // its size.
                        var CpOperatingSystemsDistributionvalueModel5 = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).GroupBy(x => x.PlatformName);
                        // Counts devices per platform name, largest group first. This is a grouped
                        // summary, so it is not paged.
                        var groupModel = CpOperatingSystemsDistributionvalueModel5.Select(g => new { Name = g.Key, Count = g.Count() }).OrderByDescending(x => x.Count).ToList();
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in groupModel)
                            {
                                workRow = dataTableForCsv.NewRow();
                                // Reflection reads the anonymous type's Name and Count properties,
                                // so only columns with those names get values.
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in groupModel)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.FileThreats:
                case ReportType.FileThreatsLast30Days:
                    {
                        // Device-threat SQL, paged on LastSeenTime like the other raw threat
                        // queries.
                        var query6 = GetReportQuery.Get<string>(reportCreation, dbContext);
                        query6 += ExpressionHelper.LoopIt("LastSeenTime", counter, isThereLoop);
                        var deviceThreats = dbContext.Database.GetModelFromQuery<ThreatDto>(query6);
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in deviceThreats)
                            {
                                workRow = dataTableForCsv.NewRow();
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in deviceThreats)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.Threats:
                    // The top ten threats by report count are projected through AutoMapper,
                    // without paging.
                    var emailThreats = AutoMapper.QueryableExtensions.Extensions.ProjectTo<ThreatDto>(GetReportQuery.Get<IQueryable<Threat>>(reportCreation, dbContext), _mapper.ConfigurationProvider).OrderByDescending(x => x.ReportCount).Take(10);
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in emailThreats)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in emailThreats)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.DevicesThatInstalledSpecificApp:
                case ReportType.ApplicationsOnDevices:
                case ReportType.ApplicationsOnSelectedDevicesAndOrGroups:
                case ReportType.PatchNeededApplications:
                    // Applications are ordered by name before paging, so parts follow alphabetical
                    // order.
                    IQueryable<InstalledApplicationExportDto> query5 = GetReportQuery.Get<IQueryable<InstalledApplicationExportDto>>(reportCreation, dbContext).OrderBy(x => x.Name);
                    query5 = query5.LoopIt(counter, isThereLoop);
                    if (reportCreation.ReportType == ReportType.PatchNeededApplications)
                    {
                        // The filter is applied after paging, so a part can hold fewer rows than a
                        // full page.
                        query5 = query5.Where(x => x.IsPatchNeeded).AsNoTracking();
                    }
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in query5)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in query5)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.ThreatLogs:
                    {
                        // Ordered newest first by DetectedAt before paging.
                        IQueryable<ThreatLogDto> fileScanLogs = GetReportQuery.Get<IQueryable<ThreatLogDto>>(reportCreation, dbContext).OrderByDescending(x => x.DetectedAt);
                        fileScanLogs = fileScanLogs.LoopIt(counter, isThereLoop);
                        bool ifContainsColumnNameAgentTypes = columns.Any(x => x == ReportColumnName.AgentType);
                        bool ifContainsColumnNameActionType = columns.Any(x => x == ReportColumnName.Action);
                        if (ifContainsColumnNameAgentTypes)
                        {
                            columns = columns.Where(x => x != ReportColumnName.AgentType).ToList();
                        }
                        if (ifContainsColumnNameActionType)
                        {
                            columns = columns.Where(x => x != ReportColumnName.Action).ToList();
                        }
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in fileScanLogs)
                            {
                                workRow = dataTableForCsv.NewRow();
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                // The agent type and the action type are appended in that order
                                // after the reflected columns. The action type moves one column
                                // right when the agent type is present.
                                int runningProcessesNum = columns.Count();
                                if (ifContainsColumnNameAgentTypes)
                                {
                                    workRow[runningProcessesNum] = item.AgentType.GetNameString();
                                    runningProcessesNum++;
                                }
                                if (ifContainsColumnNameActionType)
                                {
                                    // The action label is localized through the language derived
                                    // from the culture string.
                                    workRow[runningProcessesNum] = TaskHelper.GetActionType(item.Action, culture.GetLanguageFromCulture());
                                }
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in fileScanLogs)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                int runningProcessesNum = columns.Count();
                                if (ifContainsColumnNameAgentTypes)
                                {
                                    excelRow.CreateCell(runningProcessesNum).SetCellValue(item.AgentType.GetNameString());
                                    runningProcessesNum += 1;
                                }
                                if (ifContainsColumnNameActionType)
                                {
                                    excelRow.CreateCell(runningProcessesNum).SetCellValue(TaskHelper.GetActionType(item.Action, culture.GetLanguageFromCulture()));
                                }
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.Devices:
                    {
                        // Ordered newest first by LastSeenTime, then paged.
                        IQueryable<Device> devicesWithGroup = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).OrderByDescending(x => x.LastSeenTime);
                        devicesWithGroup = devicesWithGroup.LoopIt(counter, isThereLoop);
                        bool ifContainsColumnNameGroupName = columns.Any(x => x == ReportColumnName.DeviceGroup);
                        if (ifContainsColumnNameGroupName)
                        {
                            // The group name is read through the Group navigation, so it is
                            // removed from the reflected list and written after it.
                            columns = columns.Where(x => x != ReportColumnName.DeviceGroup).ToList();
                        }
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in devicesWithGroup)
                            {
                                workRow = dataTableForCsv.NewRow();
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                if (ifContainsColumnNameGroupName)
                                {
                                    // Devices with no group get a null value, which CreateCsv
                                    // writes as an empty field.
                                    workRow[columns.Count()] = item.Group?.Name;
                                }
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in devicesWithGroup)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                if (ifContainsColumnNameGroupName)
                                {
                                    excelRow.CreateCell(columns.Count()).SetCellValue(item.Group?.Name);
                                }
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.AgentNotInstalled:
                    {
                        IQueryable<Device> mostThreatenedDevices = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).OrderByDescending(x => x.LastSeenTime);
                        mostThreatenedDevices = mostThreatenedDevices.LoopIt(counter, isThereLoop);
                        // The projection to AgentNeedUpdateDto happens after paging, inside the
                        // same query.
                        var agentsInMostThreatenedDevices = AutoMapper.QueryableExtensions.Extensions.ProjectTo<AgentNeedUpdateDto>(mostThreatenedDevices, _mapper.ConfigurationProvider);
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in agentsInMostThreatenedDevices)
                            {
                                workRow = dataTableForCsv.NewRow();
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in agentsInMostThreatenedDevices)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.InfectedDevices:
                    {
                        // This query is paged without an explicit ordering in this method.
                        var infectedDevices = GetReportQuery.Get<IQueryable<InfectedDevicesDto>>(reportCreation, dbContext);
                        infectedDevices = infectedDevices.LoopIt(counter, isThereLoop);
                        bool ifContainsColumnNameOperatingSystem = columns.Any(x => x == ReportColumnName.PlatformName);
                        if (ifContainsColumnNameOperatingSystem)
                        {
                            columns = columns.Where(x => x != ReportColumnName.PlatformName).ToList();
                        }
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in infectedDevices)
                            {
                                workRow = dataTableForCsv.NewRow();
                                GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                                if (ifContainsColumnNameOperatingSystem)
                                {
                                    // The operating system column is the platform name joined
                                    // directly to the architecture name.
                                    workRow[columns.Count()] = item.PlatformName + item.Architecture.GetName();
                                }
                                dataTableForCsv.Rows.Add(workRow);
                            }
                        }
                        else
                        {
                            foreach (var item in infectedDevices)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                GetStringByColumnNameExcel(columns, item, excelRow);
                                if (ifContainsColumnNameOperatingSystem)
                                {
                                    excelRow.CreateCell(columns.Count()).SetCellValue(item.PlatformName + item.Architecture.GetName());
                                }
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.HardwaresOnDevices:
                    {
                        // Ordered by device name, then paged, so each part holds whole device
                        // blocks.
                        IQueryable<Device> deviceInformations = GetReportQuery.Get<IQueryable<Device>>(reportCreation, dbContext).OrderBy(x => x.Name);
                        deviceInformations = deviceInformations.LoopIt(counter, isThereLoop);
                        // Here any culture other than English gets the Turkish labels, the
                        // opposite default of the threat detail labels.
                        string totalPhysicalText = reportCreation.Culture == Models.Language.English ? "Total Physical" : "Toplam Fiziksel";
                        string availablePhysicalText = reportCreation.Culture == Models.Language.English ? "Available Physical" : "Kalan Fiziksel";
                        string totalVirtualText = reportCreation.Culture == Models.Language.English ? "Total Virtual" : "Toplam Sanal";
                        string availableVirtualText = reportCreation.Culture == Models.Language.English ? "Available Virtual" : "Kalan Sanal";
                        string totalPageFileText = reportCreation.Culture == Models.Language.English ? "Total Page File" : "Toplam Page File";
                        string availablePageFileText = reportCreation.Culture == Models.Language.English ? "Available Page File" : "Kalan Page File";
                        string platformNameText = reportCreation.Culture == Models.Language.English ? "Platform Name" : "Platform Adı";
                        string platformVersionText = reportCreation.Culture == Models.Language.English ? "Platform Version" : "Platform Sürümü";
                        string architectureText = reportCreation.Culture == Models.Language.English ? "Architecture" : "Mimari";
                        string networkAdaptersText = reportCreation.Culture == Models.Language.English ? "Network Adapters" : "Ağ Bağdaştırıcıları";
                        string networkAdapterNameText = reportCreation.Culture == Models.Language.English ? "Network Adapter Name" : "Ağ Bağdaştırıcı Adı";
                        string ipv4AddressText = reportCreation.Culture == Models.Language.English ? "IPv4 Address" : "IPv4 Adresi";
                        string ipv4SubnetMaskText = reportCreation.Culture == Models.Language.English ? "IPv4 Subnet Mask" : "IPv4 Subnet Maskesi";
                        string totalSizeText = reportCreation.Culture == Models.Language.English ? "Total Size" : "Toplam Boyut";
                        string freeSpaceText = reportCreation.Culture == Models.Language.English ? "Free Space" : "Boş Alan";
                        string diskNameText = reportCreation.Culture == Models.Language.English ? "Disk Name" : "Disk Adı";
                        string memoryInformationText = reportCreation.Culture == Models.Language.English ? "Memory Information" : "Hafıza Bilgileri";
                        string deviceText = reportCreation.Culture == Models.Language.English ? "Device" : "Cihaz";
                        string systemManufacturerText = reportCreation.Culture == Models.Language.English ? "System Manufacturer" : "Sistem Üreticisi";
                        string systemModelText = reportCreation.Culture == Models.Language.English ? "System Model" : "Sistem Modeli";
                        string cpuInformationText = reportCreation.Culture == Models.Language.English ? "CPU Information" : "CPU Bilgileri";
                        string manufacturerText = reportCreation.Culture == Models.Language.English ? "Manufacturer" : "Üreticisi";
                        string modelText = reportCreation.Culture == Models.Language.English ? "Model" : "Modeli";
                        string numberOfCoresText = reportCreation.Culture == Models.Language.English ? "Number of Cores" : "Çekirdek Sayısı";
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            // Device information uses a layout of up to three columns: section
                            // label, field label, and value. These columns make indexes 0 to 2
                            // writable.
                            dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                            dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                            dataTableForCsv.Columns.Add(string.Empty, typeof(string));
                            foreach (var item in deviceInformations)
                            {
                                string noProductText = string.Empty;
                                if (!item.Agents.Any())
                                {
                                    noProductText = reportCreation.Culture == Models.Language.English ? "Could not find a LansaRa product installed on the system" : "Sistemde kurulu bir LansaRa ürünü bulunamadı";
                                }
                                // Example: name PC-01 with nickname Office gives "PC-01 (Office)".
                                // An empty nickname leaves just the name.
                                string deviceName = string.IsNullOrEmpty(item.Nickname) ? item.Name : item.Name + " (" + item.Nickname + ")";
                                if (deviceName.StartsWith("-"))
                                {
                                    deviceName = deviceName.Replace(deviceName, "'" + deviceName + "'");
                                }
                                // Each device starts with its name, plus the nickname in
                                // parentheses, and a notice when it has no agents.
                                dataTableForCsv.Rows.Add(deviceName, noProductText);
                                if (!string.IsNullOrEmpty(item.Manufacturer) || !string.IsNullOrEmpty(item.Model))
                                {
                                    // A section label sits alone in the first column, and its
                                    // fields follow on indented rows.
                                    dataTableForCsv.Rows.Add(deviceText);
                                    dataTableForCsv.Rows.Add(systemManufacturerText, item.Manufacturer);
                                    dataTableForCsv.Rows.Add(systemModelText, item.Model);
                                }
                                dataTableForCsv.Rows.Add("Platform");
                                // Leading nulls keep the section label column empty, so field rows
                                // are indented under their section.
                                dataTableForCsv.Rows.Add(null, platformNameText, item.PlatformName);
                                dataTableForCsv.Rows.Add(null, platformVersionText, item.PlatformVersion);
                                dataTableForCsv.Rows.Add(null, architectureText, item.Architecture.GetName());
                                // The CPU section appears only when the vendor, the brand or the
                                // core count has a value.
                                if (!string.IsNullOrEmpty(item.CpuBrand) || !string.IsNullOrEmpty(item.CpuVendor) || item.ProcessorCount != 0)
                                {
                                    dataTableForCsv.Rows.Add(cpuInformationText);
                                    dataTableForCsv.Rows.Add(null, manufacturerText, item.CpuVendor);
                                    dataTableForCsv.Rows.Add(null, modelText, item.CpuBrand);
                                    dataTableForCsv.Rows.Add(null, numberOfCoresText, item.ProcessorCount);
                                }
                                dataTableForCsv.Rows.Add(memoryInformationText);
                                // FormatBytes turns raw byte counts into display text before they
                                // are written.
                                dataTableForCsv.Rows.Add(null, totalPhysicalText, ByteConverter.FormatBytes(item.TotalPhysical));
                                dataTableForCsv.Rows.Add(null, availablePhysicalText, ByteConverter.FormatBytes(item.AvailablePhysical));
                                dataTableForCsv.Rows.Add(null, totalVirtualText, ByteConverter.FormatBytes(item.TotalVirtual));
                                dataTableForCsv.Rows.Add(null, availableVirtualText, ByteConverter.FormatBytes(item.AvailableVirtual));
                                dataTableForCsv.Rows.Add(null, totalPageFileText, ByteConverter.FormatBytes(item.TotalPageFile));
                                dataTableForCsv.Rows.Add(null, availablePageFileText, ByteConverter.FormatBytes(item.AvailablePageFile));
                                // Each adapter repeats the section label, so several adapters
                                // produce several labelled blocks.
                                if (item.NetworkAdapters.Any())
                                {
                                    foreach (var networkAdapter in item.NetworkAdapters)
                                    {
                                        dataTableForCsv.Rows.Add(networkAdaptersText);
                                        dataTableForCsv.Rows.Add(null, networkAdapterNameText, networkAdapter.Name);
                                        dataTableForCsv.Rows.Add(null, ipv4AddressText, networkAdapter.IPv4Address);
                                        dataTableForCsv.Rows.Add(null, ipv4SubnetMaskText, networkAdapter.IPv4SubnetMask);
                                        dataTableForCsv.Rows.Add(null, "MAC", networkAdapter.Mac);
                                    }
                                }
                                if (item.StorageDisks.Any())
                                {
                                    foreach (var storageDisk in item.StorageDisks)
                                    {
                                        dataTableForCsv.Rows.Add("Disk");
                                        dataTableForCsv.Rows.Add(null, diskNameText, storageDisk.Name);
                                        dataTableForCsv.Rows.Add(null, totalSizeText, ByteConverter.FormatBytes(storageDisk.TotalSize));
                                        dataTableForCsv.Rows.Add(null, freeSpaceText, ByteConverter.FormatBytes(storageDisk.FreeSize));
                                    }
                                }
                                // A row holding a newline separates one device block from the
                                // next.
                                dataTableForCsv.Rows.Add("\n");
                            }
                        }
                        else
                        {
                            // The Excel layout mirrors the CSV one, one sheet row for each CSV
                            // row, but device names are written without the "-" quoting.
                            foreach (var item in deviceInformations)
                            {
                                string noProductText = string.Empty;
                                if (!item.Agents.Any())
                                {
                                    noProductText = reportCreation.Culture == Models.Language.English ? "Could not find a LansaRa product installed on the system" : "Sistemde kurulu bir LansaRa ürünü bulunamadı";
                                }
                                string deviceName = string.IsNullOrEmpty(item.Nickname) ? item.Name : item.Name + " (" + item.Nickname + ")";
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(0).SetCellValue(deviceName);
                                excelRow.CreateCell(1).SetCellValue(noProductText);
                                rowIndex++;
                                if (!string.IsNullOrEmpty(item.Manufacturer) || !string.IsNullOrEmpty(item.Model))
                                {
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(0).SetCellValue(deviceText);
                                    rowIndex++;
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(1).SetCellValue(systemManufacturerText);
                                    excelRow.CreateCell(2).SetCellValue(item.Manufacturer);
                                    rowIndex++;
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(1).SetCellValue(systemModelText);
                                    excelRow.CreateCell(2).SetCellValue(item.Model);
                                    rowIndex++;
                                }
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(0).SetCellValue("Platform");
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(platformNameText);
                                excelRow.CreateCell(2).SetCellValue(item.PlatformName);
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(platformVersionText);
                                excelRow.CreateCell(2).SetCellValue(item.PlatformVersion);
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(architectureText);
                                excelRow.CreateCell(2).SetCellValue(item.Architecture.GetName());
                                rowIndex++;
                                if (!string.IsNullOrEmpty(item.CpuBrand) || !string.IsNullOrEmpty(item.CpuVendor) || item.ProcessorCount != 0)
                                {
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(0).SetCellValue(cpuInformationText);
                                    rowIndex++;
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(1).SetCellValue(manufacturerText);
                                    excelRow.CreateCell(2).SetCellValue(item.CpuVendor);
                                    rowIndex++;
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(1).SetCellValue(modelText);
                                    excelRow.CreateCell(2).SetCellValue(item.CpuBrand);
                                    rowIndex++;
                                    excelRow = sheet.CreateRow(rowIndex);
                                    excelRow.CreateCell(1).SetCellValue(numberOfCoresText);
                                    // The cast writes the core count as a numeric cell.
                                    excelRow.CreateCell(2).SetCellValue((double)item.ProcessorCount);
                                    rowIndex++;
                                }
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(0).SetCellValue(memoryInformationText);
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(totalPhysicalText);
                                excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(item.TotalPhysical));
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(availablePhysicalText);
                                excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(item.AvailablePhysical));
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(totalVirtualText);
                                excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(item.TotalVirtual));
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(availableVirtualText);
                                excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(item.AvailableVirtual));
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(totalPageFileText);
                                excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(item.TotalPageFile));
                                rowIndex++;
                                excelRow = sheet.CreateRow(rowIndex);
                                excelRow.CreateCell(1).SetCellValue(availablePageFileText);
                                excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(item.AvailablePageFile));
                                rowIndex++;
                                if (item.NetworkAdapters.Any())
                                {
                                    foreach (var networkAdapter in item.NetworkAdapters)
                                    {
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(0).SetCellValue(networkAdaptersText);
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue(networkAdapterNameText);
                                        excelRow.CreateCell(2).SetCellValue(networkAdapter.Name);
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue(ipv4AddressText);
                                        excelRow.CreateCell(2).SetCellValue(networkAdapter.IPv4Address);
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue(ipv4SubnetMaskText);
                                        excelRow.CreateCell(2).SetCellValue(networkAdapter.IPv4SubnetMask);
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue("MAC");
                                        excelRow.CreateCell(2).SetCellValue(networkAdapter.Mac);
                                        rowIndex++;
                                    }
                                }
                                if (item.StorageDisks.Any())
                                {
                                    foreach (var storageDisk in item.StorageDisks)
                                    {
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(0).SetCellValue("Disk");
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue(diskNameText);
                                        excelRow.CreateCell(2).SetCellValue(storageDisk.Name);
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue(totalSizeText);
                                        excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(storageDisk.TotalSize));
                                        rowIndex++;
                                        excelRow = sheet.CreateRow(rowIndex);
                                        excelRow.CreateCell(1).SetCellValue(freeSpaceText);
                                        excelRow.CreateCell(2).SetCellValue(ByteConverter.FormatBytes(storageDisk.FreeSize));
                                        rowIndex++;
                                    }
                                }
                                // Two blank rows separate devices in the sheet.
                                rowIndex += 2;
                            }
                        }
                        break;
                    }

                case ReportType.AuditLogs:
                    {
                        // The id of the task's creator is passed to the query, and no ordering is
                        // applied in this method before paging.
                        var auditLogs = GetReportQuery.Get<IQueryable<AuditLog>>(reportCreation, dbContext, id).AsNoTracking();
                        // Audit logs default to Turkish labels when no culture is given.
                        if (string.IsNullOrEmpty(culture))
                        {
                            culture = "tr";
                        }
                        var language = culture.GetLanguageFromCulture();
                        auditLogs = auditLogs.LoopIt(counter, isThereLoop);
                        // The culture is passed to the mapping through opt.Items["lang"], so
                        // localized values are resolved during the map.
                        var auditLogDtos = _mapper.Map<IEnumerable<AuditLogDto>>(auditLogs, opt => opt.Items["lang"] = culture);
                        if (reportCreation.ReportExportType == ReportExportType.Csv)
                        {
                            foreach (var item in auditLogDtos)
                            {
                                // Eight values in fixed order: time, domain, severity, action,
                                // details, user name, role and address. The time is the short date
                                // and short time joined with "-".
                                dataTableForCsv.Rows.Add(item.CreationTime.ToShortDateString() + "-" + item.CreationTime.ToShortTimeString(), item.AuditLogDomain.GetName(culture), item.AuditLogSeverity.GetName(culture), item.AuditLogActionType.GetName(culture), item.Details, item.UserName, item.Role.GetLocalizedName(language), item.HostAddressIpAddress);
                            }
                        }
                        else
                        {
                            foreach (var item in auditLogDtos)
                            {
                                excelRow = sheet.CreateRow(rowIndex);
                                // Excel joins date and time with a tab surrounded by spaces,
                                // unlike the CSV "-".
                                excelRow.CreateCell(0).SetCellValue(item.CreationTime.ToShortDateString() + " \t " + item.CreationTime.ToShortTimeString());
                                excelRow.CreateCell(1).SetCellValue(item.AuditLogDomain.GetName(culture));
                                excelRow.CreateCell(2).SetCellValue(item.AuditLogSeverity.GetName(culture));
                                excelRow.CreateCell(3).SetCellValue(item.AuditLogActionType.GetName(culture));
                                excelRow.CreateCell(4).SetCellValue(item.Details);
                                excelRow.CreateCell(5).SetCellValue(item.UserName);
                                excelRow.CreateCell(6).SetCellValue(item.Role.GetLocalizedName(language));
                                excelRow.CreateCell(7).SetCellValue(item.HostAddressIpAddress);
                                rowIndex++;
                            }
                        }
                        break;
                    }

                case ReportType.InternetActivities:
                case ReportType.InternetActivitiesLast30Days:
                case ReportType.TopInternetActivities:
                    // Ordered newest first by CreationTime, paged, then projected through
                    // AutoMapper in the same query.
                    var InternetActivityLogs = ExpressionHelper.LoopIt(GetReportQuery.Get<IQueryable<InternetActivityLog>>(reportCreation, dbContext).OrderByDescending(x => x.CreationTime), counter, isThereLoop).ProjectTo<InternetActivityLogDto>(_mapper.ConfigurationProvider);
                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        foreach (var item in InternetActivityLogs)
                        {
                            workRow = dataTableForCsv.NewRow();
                            GetStringByColumnNameCsv(columns, item, dataTableForCsv, workRow, reportCreation.ReportType);
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        foreach (var item in InternetActivityLogs)
                        {
                            excelRow = sheet.CreateRow(rowIndex);
                            GetStringByColumnNameExcel(columns, item, excelRow);
                            rowIndex++;
                        }
                    }
                    break;

                case ReportType.DeactivatedUsers:
                    var thirtyDaysModel = ExpressionHelper.LoopIt(GetReportQuery.Get<IQueryable<DeactivatedUsersDto>>(reportCreation, dbContext).OrderByDescending(x => x.DeactivatedTime), counter, isThereLoop);
                    // The headers are Turkish only for the Turkish culture.
                    var deactivatedUsersText = (reportCreation.Culture == Models.Language.Turkish ? @"Pasif Edilme Tarihi (UTC)" : "Deactivation Time (UTC)");
                    var username = (reportCreation.Culture == Models.Language.Turkish ? @"Kullanıcı Adı" : "Username");
                    var lastLoginTime = (reportCreation.Culture == Models.Language.Turkish ? @"Son Giriş Tarihi (UTC)" : "Last Login Time (UTC)");
                    var modificationTime = (reportCreation.Culture == Models.Language.Turkish ? @"Son Değişiklik Tarihi (UTC)" : "Modification Time (UTC)");

                    if (reportCreation.ReportExportType == ReportExportType.Csv)
                    {
                        // These columns are added after any template header columns, and each row
                        // sets its values by column name.
                        dataTableForCsv.Columns.Add(deactivatedUsersText, typeof(string));
                        dataTableForCsv.Columns.Add(username, typeof(string));
                        dataTableForCsv.Columns.Add(lastLoginTime, typeof(string));
                        dataTableForCsv.Columns.Add(modificationTime, typeof(string));
                        foreach (var item in thirtyDaysModel)
                        {
                            workRow = dataTableForCsv.NewRow();
                            // The fixed format writes a 24-hour time such as 14:05:30 after the
                            // yyyy-MM-dd date, whatever the current culture.
                            workRow[deactivatedUsersText] = item.DeactivatedTime.ToString("yyyy-MM-dd HH:mm:ss");
                            workRow[username] = item.Username;
                            // The remaining times are assigned to string columns, so they are
                            // stored as text converted by the DataTable.
                            workRow[lastLoginTime] = item.LastLoginTime;
                            workRow[modificationTime] = item.ModificationTime;
                            dataTableForCsv.Rows.Add(workRow);
                        }
                    }
                    else
                    {
                        // Row 0 is created again so this report's four headers replace the header
                        // row built earlier. Data rows restart at 1.
                        IRow firstRow = sheet.CreateRow(0);
                        firstRow.CreateCell(0).SetCellValue(deactivatedUsersText);
                        firstRow.CreateCell(1).SetCellValue(username);
                        firstRow.CreateCell(2).SetCellValue(lastLoginTime);
                        firstRow.CreateCell(3).SetCellValue(modificationTime);
                        int counterOne = 1;
                        foreach (var item in thirtyDaysModel)
                        {
                            // Data rows are numbered from 1 by their own counter rather than by
                            // rowIndex.
                            excelRow = sheet.CreateRow(counterOne);
                            excelRow.CreateCell(0).SetCellValue(item.DeactivatedTime.ToString("yyyy-MM-dd HH:mm:ss"));
                            excelRow.CreateCell(1).SetCellValue(item.Username);
                            excelRow.CreateCell(2).SetCellValue(item.LastLoginTime);
                            excelRow.CreateCell(3).SetCellValue(item.ModificationTime);
                            counterOne++;
                        }
                        break;
                    }
                    break;
            }
            // Only the chosen format is written to the stream. The DataTable serves CSV and the
            // workbook serves Excel.
            if (reportCreation.ReportExportType == ReportExportType.Csv)
            {
                // CreateCsv closes its writer, which also closes this stream before the using
                // declaration disposes it.
                CreateCsv(dataTableForCsv, xlsxFileStream);
            }
            else
            {
                // NPOI writes the whole workbook to the open stream here.
                workbook.Write(xlsxFileStream);
            }
        }

        /// <summary>
        /// Writes one numbered PDF or HTML part from the tabular template. The counter and isLoop
        /// flag reach PDFExporter so it renders only that part's rows.
        /// </summary>
        private static void PrintItAsPdf(string folderPath, int counter, ReportCreation reportCreation, ValvarelDbContext dbContext, Guid? userId = null)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            // Example: part 2 of a report whose generated name is Agents becomes Agents_2.pdf. For
            // Html output, CreateHtml turns it into Agents_2.html.
            var fileName = $"{ServerTaskHelper.GenerateReportTypeName(reportCreation.Culture, reportCreation.ReportType, false, GraphicalReportType.Undefined)}_{counter}.pdf";
            var templateName = "allkindOfType.cshtml";
            using StreamReader reader = new StreamReader(Path.Combine(_reportTemplatesDirectory, templateName));
            string htmlText = reader.ReadToEnd();
            // counter and true reach the body placeholder, so PDFExporter renders only this part's
            // rows.
            htmlText = FieldPattern.Replace(htmlText, m => ReplaceFieldValues(m.Groups["name"].Value, reportCreation, dbContext, userId, counter, true));
            switch (reportCreation.ReportExportType)
            {
                case ReportExportType.Pdf:
                case ReportExportType.PdfLandscape:
                    // No JavaScript delay is passed, because parts come only from tabular reports.
                    CreatePdf(htmlText, fileName, folderPath, string.Empty);
                    break;

                case ReportExportType.Html:
                    CreateHtml(htmlText, fileName, folderPath);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Resolves a single ${...} placeholder, matched case-insensitively. "logo", "body",
        /// "filteredgroups" and "appname" are handled here. Anything else, including those names
        /// when they produce no value, goes to the title lookup for the report's columns and
        /// culture.
        /// </summary>
        private static string ReplaceFieldValues(string htmlText, ReportCreation reportCreation, ValvarelDbContext dbContext, Guid? userId = null, int counter = 0, bool isLoop = false)
        {
            // The parameter holds the placeholder name captured by FieldPattern, not page text,
            // and ToLower makes "Logo" and "LOGO" match too.
            if (htmlText.ToLower() == "logo")
            {
                // The configured logo is used when set. Otherwise the default one is used.
                string logoUrl = string.IsNullOrEmpty(GeneralVariables.ReportLogo) ? GeneralVariables.DefaultReportLogo : GeneralVariables.ReportLogo;
                return logoUrl;
            }
            else if (htmlText.ToLower() == "body")
            {
                if (reportCreation.GraphicalReportType != GraphicalReportType.Undefined)
                {
                    // Graphical reports build their body with GraphicalExporter and ignore paging.
                    return GraphicalExporter.GetValues(reportCreation, dbContext, userId).ToString();
                }
                // Tabular body: PDFExporter builds the rows, limited to the given part when isLoop
                // is true.
                return PDFExporter.GetValues(reportCreation, counter, isLoop, dbContext, userId).ToString();
            }
            else if (htmlText.ToLower() == "filteredgroups")
            {
                // The PDF form of the group description is requested here for both PDF and HTML
                // output.
                string filteredGroupsName = ReportDescriptionHelper.GetFilteredGroupsName(reportCreation, ReportExportType.Pdf);
                if (!string.IsNullOrEmpty(filteredGroupsName))
                {
                    return filteredGroupsName;
                }
            }
            else if(htmlText.ToLower()=="appname")
            {
                // The app name markup is produced only for DevicesThatInstalledSpecificApp
                // requests with a non-empty application name.
                if(!string.IsNullOrEmpty(reportCreation.InstalledApplicationName)&&reportCreation.ReportType==ReportType.DevicesThatInstalledSpecificApp)
                {
                    // Any culture other than English gets the Turkish label.
                    if(reportCreation.Culture!=Models.Language.English)
                        return "<b>Uygulama Adı:</b> " + reportCreation.InstalledApplicationName;
                    else
                        return "<b>App Name:</b> " + reportCreation.InstalledApplicationName;
                }
            }
            var reportColumsInfo = reportCreation.ReportColumnsInfo != null ? reportCreation.ReportColumnsInfo.FirstOrDefault(x => x.ReportType.GetReportType() == reportCreation.ReportType) : null;
            // SetTitleByCulture resolves the remaining names against the report's column set and
            // the culture.
            return htmlText.SetTitleByCulture(reportColumsInfo, reportCreation.ReportType, reportCreation.Culture);
        }

        /// <summary>
        /// Fills cells from public properties whose names match the column enum names with the
        /// first letter uppercased, starting at cellValue. A column whose property can't be read is
        /// skipped without advancing the cell index.
        /// </summary>
        internal static void GetStringByColumnNameExcel<T>(List<ReportColumnName> selectedColumns, T value, IRow row, int cellValue = 0)
        {
            // The running cell index starts at cellValue, so callers can reserve leading columns,
            // as the Agents report does for the type.
            var datModelConterInNumber = cellValue;
            // Date columns are written as the short date and short time separated by a tab.
            var excelDateModels = selectedColumns.Where(x => x == ReportColumnName.FirstSeenTime || x == ReportColumnName.LastSeenTime || x == ReportColumnName.DetectedAt).ToList();
            foreach (var column in selectedColumns)
            {
                var itemProp = column.ToString();
                try
                {
                    // Example: ReportColumnName.LastSeenTime gives "LastSeenTime", which must
                    // match a public property of T.
                    PropertyInfo prop = typeof(T).GetProperty(itemProp.FirstCharToUpper());
                    object propertieValue = prop.GetValue(value, null);

                    // Convert.ToDateTime on a null value returns DateTime.MinValue, so a null date
                    // still produces text.
                    if (excelDateModels.Contains(column))
                        row.CreateCell(datModelConterInNumber).SetCellValue(Convert.ToDateTime(propertieValue).ToShortDateString() + " \t " + Convert.ToDateTime(propertieValue).ToShortTimeString());
                    else
                        row.CreateCell(datModelConterInNumber).SetCellValue($"{propertieValue}");
                    // The index advances only after a cell has been written.
                    datModelConterInNumber++;
                }
                catch (Exception exception)
                {
                    string exMessage = weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, weltaRel.ExceptionHandler.Models.Language.Turkish);
                }
            }
        }

        /// <summary>
        /// The CSV counterpart of the Excel filler, starting at startValue. Device name columns get
        /// the leading "-" quoting, dates are joined with "-", and null values become empty
        /// strings.
        /// </summary>
        internal static void GetStringByColumnNameCsv<T>(List<ReportColumnName> selectedColumns, T value, DataTable dataTableForCsv, DataRow workRow, ReportType reportType, int startValue = 0)
        {
            var csvDateModels = selectedColumns.Where(x => x == ReportColumnName.FirstSeenTime || x == ReportColumnName.LastSeenTime || x == ReportColumnName.DetectedAt).ToList();
            int datModelConterInNumber = startValue;
            foreach (var column in selectedColumns)
            {
                var itemProp = column.ToString();
                var data = string.Empty;
                try
                {
                    PropertyInfo prop = typeof(T).GetProperty(itemProp.FirstCharToUpper());
                    object propertieValue = prop.GetValue(value, null);
                    // DeviceName is always treated as a name. Name is treated as one only for the
                    // five device report types listed.
                    if (itemProp == "DeviceName" || ((reportType == ReportType.NeedUpdate || reportType == ReportType.ComputersNotConnectedMoreThan10Days || reportType == ReportType.Devices || reportType == ReportType.AgentNotInstalled || reportType == ReportType.InfectedDevices) && itemProp == "Name"))
                    {
                        data = propertieValue.ToString();
                        if (data.StartsWith("-"))
                        {
                            // Example: "-PC" becomes "'-PC'".
                            data = data.Replace(data, "'" + data + "'");
                        }
                        workRow[datModelConterInNumber] = data;
                    }
                    else if (csvDateModels.Contains(column))
                    {
                        // The CSV date text joins the short date and the short time with "-".
                        workRow[datModelConterInNumber] = (Convert.ToDateTime(propertieValue).ToShortDateString().ToString() + "-" + Convert.ToDateTime(propertieValue).ToShortTimeString().ToString());
                    }

                    else
                    {
                        // Null values become empty strings, which CreateCsv writes as empty
                        // fields.
                        workRow[datModelConterInNumber] = propertieValue != null ? propertieValue.ToString() : string.Empty;
                    }

                    datModelConterInNumber++;
                }
                catch (Exception exception)
                {
                    string exMessage = weltaRel.ExceptionHandler.ExceptionHandler.GetExceptionMessage(exception, weltaRel.ExceptionHandler.Models.Language.Turkish);
                }
            }
        }
    }
}
