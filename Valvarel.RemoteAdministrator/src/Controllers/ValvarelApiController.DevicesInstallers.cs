/*
 * Exposes two API endpoints. A GET lists devices whose agents have file or URL scan log entries,
 * optionally filtered by an IP or IP range, and returns one page. A POST takes an installer zip
 * and checks its name against the version of the Setup.exe read from disk. It then creates or
 * updates the matching installer row, sends push notifications to manual-update Windows users, and
 * emails users linked to agents, all in one transaction. Each endpoint first rejects blocked
 * caller IPs, then creates an audit log and gets the API key that later calls use.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using static Valvarel.RemoteAdministrator.Models.DataContracts.ValvarelApiDto;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.Mail;
using System.IO;
using System.IO.Compression;
using Microsoft.AspNetCore.Hosting;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;

namespace Valvarel.RemoteAdministrator.Controllers
{
    public partial class ValvarelApiController : Controller
    {
        #region Devices

        [HttpGet("devices")]
        public async Task<IActionResult> Devices(string ip, string ipTo, string ipFrom, string filter, int skip, int limit)
        {
            // Blocked callers get Forbid before any audit entry is created.
            bool isblock = await CheckIpIsBlockedAsync();
            if (isblock)
                return Forbid();

            var audit = CreateAuditLog();
            var url = GetApiKey();

            // Null parameters become empty strings so the trims and address checks below never see
            // null.
            ip = ip?.Trim() ?? string.Empty;
            ipTo = ipTo?.Trim() ?? string.Empty;
            ipFrom = ipFrom?.Trim() ?? string.Empty;

            // Invalid paging values are audited as an error before returning the helper's message.
            if (!CheckLimitAndSkip(skip, limit, out string message))
            {
                await AuditLogError(audit, url);
                return BadRequest(message);
            }

            // Unparsable or empty values are compared against IPAddress.None below, which means no
            // address was given.
            IPAddress ipAddress = CheckIpAddress(ip),
                       ipFromAsAddress = CheckIpAddress(ipFrom),
                       ipToAsAddress = CheckIpAddress(ipTo);

            if (!ipAddress.Equals(IPAddress.None))
                ipFromAsAddress = ipToAsAddress = ipAddress;


            //if any file scan log or url scan log found, it should shows 
            IQueryable<Device> devicesQueryable = _context.Devices.AsNoTracking()
                .Select(x => x.Agents)
                .SelectMany(agents => agents, (agents, a) => new { agents, a })
                .Where(h => h.a.FileScanLogEntries.Any() || h.a.UrlScanLogEntries.Any())
                .Select(h => h.a.Device);

            // The range filter applies only when the lower bound parsed. Both bounds are converted
            // with IPHelper so they can be compared with the numeric HostAddress column.
            if (!ipFromAsAddress.Equals(IPAddress.None))
                devicesQueryable = devicesQueryable.Where(x =>
                    x.HostAddress >= IPHelper.GetIntFromIpAddress(ipFromAsAddress) &&
                    x.HostAddress <= IPHelper.GetIntFromIpAddress(ipToAsAddress));


            DataTableQueryResult<Device> queryResult = await
                DataTableQuery.ExecuteApiAsync<Device, Device>(this, devicesQueryable, x => x, skip, limit, false);


            try
            {
                // Projection runs over the already paged in-memory rows, so mapping failures
                // surface in the catch below as BadRequest.
                var devices = _mapper.ProjectTo<ApiDeviceDto>(queryResult.PagedRows.AsQueryable()).AsQueryable();

                // The total row count is reported unless a filter string was supplied, in which
                // case the filtered count is used.
                long? recordsFiltered = queryResult.TotalRowCount;

                if (!String.IsNullOrEmpty(filter))
                    recordsFiltered = queryResult.FilteredRowCount;

                await AuditLogInformation(audit, url, "GET", "Devices");

                // The second value is the next offset, e.g. skip 20 and limit 10 give 30.
                var data = new ApiGeneralReturn(recordsFiltered, skip + limit, devices);
                return Ok(data);
            }
            catch (Exception exception)
            {
                return BadRequest(ExceptionHandler.GetExceptionMessage(exception));
            }
        }
        #endregion

        #region Installer
        [HttpPost("installers")]
        public async Task<IActionResult> InstallerUploader(IFormFile installerFile)
        {
            bool isblock = await CheckIpIsBlockedAsync();
            if (isblock)
                return Forbid();

            var audit = CreateAuditLog();
            var url = GetApiKey();

            if (installerFile == null || installerFile.Length == 0)
                return BadRequest("No file processed");

            // The pattern is unanchored, so any file name containing a matching substring passes.
            // A valid example is LansaraRa_Demo_12342_v1.2.3.4.zip.
            string pattern = @"LansaraRa_(Demo_\d{4}2)_(v\d.\d.\d.\d,?)+\.zip";

            if (!Regex.Match(installerFile.FileName, pattern).Success)
                return BadRequest("File name is wrong or invalid");

            if (!Path.GetExtension(installerFile.FileName).Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
                return BadRequest("File extension is wrong or invalid");

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(installerFile.FileName);
            string accessableFileName = Path.ChangeExtension(fileNameWithoutExtension + "_From_Api", ".zip");

            if (!CopyToZip(installerFile, accessableFileName))
                return BadRequest("Error on copying file to Zip folder");

            using ZipArchive zip = ZipFile.Open(Path.Combine(_webHostEnvironment.ContentRootPath, "wwwroot", "Zip", accessableFileName), ZipArchiveMode.Read);

            Models.Installer installer = new();

            // The version comes from the Setup.exe file under wwwroot/Zip/Tmp whenever some
            // entry's full name contains Setup.exe. If ProductVersion is null it falls back to
            // "0.0".
            foreach (ZipArchiveEntry entry in zip.Entries)
            {

                if (entry.FullName.Contains("Setup.exe"))
                {
                    await using Stream stream = entry.Open();
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(_webHostEnvironment.ContentRootPath + "/wwwroot/Zip/Tmp/Setup.exe");
                    installer.Version = fileVersionInfo.ProductVersion?.ToString() ?? "0.0";

                    continue;
                }
            }

            // System.Version throws on a malformed string. Nothing here catches that.
            System.Version instVersion = new System.Version(installer.Version);
            System.Version descryptionverion = new System.Version(fileNameWithoutExtension.Split("_")[3].Split(',')[0].TrimStart('v'));

            // Version equality compares every component, so 1.2 does not equal 1.2.0.0.
            if (!instVersion.Equals(descryptionverion))
                return BadRequest("File version is differer fro file scepription");

            string emailFrom = _configuration.GetSection("EmailFrom").Value;
            using var smtpClient = new SmtpClient(_configuration.GetSection("EmailHost").Value,
                                                    Convert.ToInt32(_configuration.GetSection("EmailPort").Value))
            {
                Credentials = new NetworkCredential(emailFrom,
                _configuration.GetSection("EmailPassword").Value), EnableSsl = true
            };

            // One message object is reused for all recipients. Its To list is filled and cleared
            // per send below.
            var mailMessage = new MailMessage
            {
                From = new MailAddress(emailFrom),
                Subject = MailMessages.UpdateOnServerSubject,
                Body = MailMessages.UpdateOnServerBody,
                IsBodyHtml = true,
            };

            // An existing row with the same version string is reused and updated instead of
            // inserting a duplicate.
            Models.Installer tempInstaller = await _context.Installers.Where(x => x.Version.Equals(instVersion.ToString())).FirstOrDefaultAsync();
            using (var transaction = await _context.Database.BeginTransactionAsync())
            {
                if (tempInstaller != null)
                    installer = tempInstaller;
                else
                    installer.Version = instVersion.ToString();


                installer.PackageName = accessableFileName;
                installer.DownloadUrl = $"{url}/{accessableFileName}";
                installer.AdminCode = installer.Version?.Replace(".", "");

                // An empty Guid means the installer was newly built, so it is added. A fetched row
                // is tracked and updated by SaveChanges.
                if (installer.Id == Guid.Empty)
                    _context.Installers.Add(installer);

                // The save happens inside the transaction, so a push failure below can still undo
                // it.
                await _context.SaveChangesAsync();

                DataTableQueryResult<UserLog> queryResult = await
                DataTableQuery.ExecuteAsync(_context, _context.UserLogs.Where(x => x.ProductName == Platforms.Windows && x.UpdateSetting == UpdateSettings.Manuel && x.IsDeleted == false), null, x => x.UserLogSend.Push, 0, 0);

                // Push services are built only when matching Windows manual-update user logs
                // exist.
                if (queryResult.TotalRowCount > 0)
                {
                    try
                    {

                        var androidConfig = new PushNotification.Android.AndroidConfiguration
                        {
                            ServerKey = _configuration.GetSection("AndroidServerKey").Value,
                            SenderId = _configuration.GetSection("AndroidSenderKey").Value,
                            Priority = true,
                            EncryptApproach = PushNotification.Android.EncryptApproach.GZIP
                        };

                        var iosConfig = new PushNotification.Apple.AppleConfiguration
                        {
                            SandBox = false,
                            BundleId = _configuration.GetSection("IosBundleId").Value,
                            TeamId = _configuration.GetSection("IosTeamId").Value,
                            KeyId = _configuration.GetSection("IosKeyId").Value,
                            AuthKeyPath = Path.Combine(_webHostEnvironment.WebRootPath, "ios.p8"),
                        };

                        var pushService = new PushNotificationService(androidConfig, iosConfig);

                        foreach (var data in (List<UserLogSendAndPush>)queryResult.Datas)
                        {
                            // Any product other than Android is sent as IOS.
                            string platform = data.ProductName == Platforms.Android ? "Android" : "IOS";

                            // Interpolation into FormattableString lets EF Core send UserLogSendId
                            // as a parameter. The count checks for an unexpired, non-deleted
                            // record with a device token.
                            FormattableString sql = $"SELECT COUNT(*) AS Value FROM UserLogSends ULS WHERE ULS.ExpDate > GETDATE() AND ULS.Id={data.UserLogSendId}  AND ULS.DeviceToken IS NOT NULL AND ULS.IsDeleted=0";

                            // A push is sent only when that count is above zero.
                            if ((await _context.Database.SqlQuery<int>(sql).ToListAsync()).FirstOrDefault() > 0)
                                await pushService.SendAsync($"Yeni Versiyon {installer.Version} Hazır Olarak Geldi",
                                   $"Versiyon {installer.Version}  hazır olarak geldi. Lütfen güncellemek için tıklayınız.", data.DeviceToken, platform);
                        }

                    }
                    catch (Exception e)
                    {
                        // Any push error rolls back the installer save and is audited as an error.
                        // Notifications already sent are not recalled.
                        await transaction.RollbackAsync();
                        await AuditLogError(audit, url);

                        return BadRequest(ExceptionHandler.GetExceptionMessage(e));

                    }
                }

                // Users sharing a ManageResource with agents of any product except API and YONETIM
                // are selected, with duplicates removed by Distinct.
                var users = await _context.Agents.Join(_context.Users, c => c.ManageResource, u =>
                                       u.ManageResource, (c, u) => new { c, u })
                                       .Where(x => x.c.ManageResource == x.u.ManageResource)
                                       .Where(x => x.c.ProductName != Platforms.API && x.c.ProductName != Platforms.YONETIM).Select(x => x.u)
                                       .Distinct().ToListAsync();

                foreach (var item in users)
                {
                    // Users without a mail address are skipped, and each remaining user gets a
                    // separate send.
                    if (item != null && !String.IsNullOrEmpty(item.Mail))
                    {
                        mailMessage.To.Add(new MailAddress(item.Mail));
                        await smtpClient.SendMailAsync(mailMessage);

                        // Clearing the recipients stops addresses from accumulating across sends.
                        mailMessage.To.Clear();
                    }
                }

                // The commit comes only after all mail is sent. An exception from SMTP leaves the
                // using block uncommitted, so the transaction is rolled back on dispose.
                await transaction.CommitAsync();
            }

            return Ok("Operation has been succesful.");
        }
        #endregion
    }
}
