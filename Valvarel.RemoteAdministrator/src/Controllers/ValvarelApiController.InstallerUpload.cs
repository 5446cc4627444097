/*
 * Accepts an uploaded installer zip through the Installer POST action and uses it to refresh an
 * existing installer record. The zip is saved in the offline installers folder, and its config.cfg
 * is extracted into a per-request folder and read as JSON. That JSON selects the matching
 * Installer row in the database. Each .msi or .deb entry is then extracted to a file named after
 * that row's Id, and the row's Version is saved. Rejections and exceptions are audited as errors,
 * and a completed update is audited as a POST on Installers.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Valvarel.RemoteAdministrator.Controllers
{

    public partial class ValvarelApiController : Controller
    {
        [HttpPost("[action]")]
        public async Task<IActionResult> Installer(IFormFile installerFile)
        {
            // A blocked caller gets Forbid before any audit log is created, so nothing is recorded
            // for it.
            if (await CheckIpIsBlockedAsync())
                return Forbid();

            AuditLog auditLog = CreateAuditLog();
            string apiKey = GetApiKey();

            try
            {
                // Only these two MIME types pass, and they come from the client's declared
                // Content-Type rather than from the file's bytes.
                if (!installerFile.ContentType.Equals("application/x-zip-compressed") && !installerFile.ContentType.Equals("application/zip"))
                {
                    await AuditLogError(auditLog, apiKey);

                    return BadRequest(new { Message = "File is not valid" });
                }

                //Zip içindeki bir dosyaya erişme
                string installerPath = ValvarelWebHost.OfflineInstallersPath();
                if (!Directory.Exists(installerPath))
                    Directory.CreateDirectory(installerPath);

                string _tempFilePath = null;
                // GetFileName drops any directory part of the client-supplied name after the
                // surrounding quotes are trimmed, so a header name of "../x.zip" becomes x.zip.
                string _tempFileName = Path.GetFileName(ContentDispositionHeaderValue.Parse(installerFile.ContentDisposition).FileName.Trim('"'));
                string _installerFullPath = Path.GetFullPath(installerPath);
                // The trailing separator keeps the StartsWith test below from accepting a sibling
                // folder whose name merely begins with the same text.
                if (!_installerFullPath.EndsWith(Path.DirectorySeparatorChar))
                    _installerFullPath += Path.DirectorySeparatorChar;
                _tempFilePath = Path.GetFullPath(Path.Combine(_installerFullPath, _tempFileName));

                // This rejects an empty name, a path that resolves outside the installers folder,
                // and a path equal to the folder itself.
                if (string.IsNullOrEmpty(_tempFileName) || !_tempFilePath.StartsWith(_installerFullPath, StringComparison.Ordinal) || _tempFilePath.Length == _installerFullPath.Length)
                {
                    await AuditLogError(auditLog, apiKey);

                    return BadRequest(new { Message = "File is not valid" });
                }

                // FileMode.Create overwrites any earlier upload with the same file name.
                using (var stream = new FileStream(_tempFilePath, FileMode.Create))
                {
                    installerFile.CopyTo(stream);
                }

                // A fresh GUID folder keeps the config.cfg of concurrent uploads apart and
                // guarantees the extraction target does not yet exist.
                string _tempFolderName = Guid.NewGuid().ToString();
                string _abPath = Path.Combine(installerPath, _tempFolderName);
                if (!_abPath.EndsWith(Path.DirectorySeparatorChar))
                    _abPath += Path.DirectorySeparatorChar;

                using (ZipArchive _archive = ZipFile.OpenRead(_tempFilePath))
                {
                    // The match is exact and case-sensitive, so only a root-level entry named
                    // config.cfg counts.
                    var zipEntry = _archive.Entries.FirstOrDefault(x => x.FullName == "config.cfg");

                    if (zipEntry == null)
                    {
                        _archive.Dispose();
                        FileHelper.DeleteFolderOrFile(_tempFilePath);
                        await AuditLogError(auditLog, apiKey);

                        return BadRequest(new { Message = "Corrupted File" });
                    }

                    if (!Directory.Exists(_abPath))
                        Directory.CreateDirectory(_abPath);

                    Models.Installer installer = null;
                    string destinationPath = Path.GetFullPath(Path.Combine(_abPath, zipEntry.FullName));
                    if (destinationPath.StartsWith(_abPath, StringComparison.Ordinal))
                    {
                        zipEntry.ExtractToFile(destinationPath);
                        using (StreamReader r = new StreamReader(destinationPath))
                        {
                            string json = r.ReadToEnd();
                            // Malformed JSON throws and is handled by the catch block, while JSON
                            // that is literally null yields a null installer.
                            installer = JsonConvert.DeserializeObject<Models.Installer>(json);
                        }
                    }

                    if (installer == null)
                    {
                        _archive.Dispose();
                        FileHelper.DeleteFolderOrFile(_tempFilePath, _abPath);
                        await AuditLogError(auditLog, apiKey);

                        return BadRequest(new { Message = "Corrupted File" });
                    }

                    // The uploaded operating-system value must contain the row's flags. For
                    // example, if the upload combines flags 1 and 2, a row holding 2 matches and a
                    // row holding 4 does not.
                    Models.Installer dbInstaller = await _context.Installers.FirstOrDefaultAsync(x => x.AgentType == installer.AgentType && x.Architecture == installer.Architecture && installer.ValvarelOperatingSystem.HasFlag(x.ValvarelOperatingSystem) && x.Language == installer.Language);

                    if (dbInstaller == null)
                    {
                        _archive.Dispose();
                        FileHelper.DeleteFolderOrFile(_tempFilePath, _abPath);
                        await AuditLogError(auditLog, apiKey);

                        return BadRequest(new { Message = "Corrupted File" });
                    }

                    bool establismentOperationFlagF = false;
                    // Every .msi or .deb entry is written to the same Id-named path with overwrite
                    // enabled. If the archive holds several, the last one in entry order remains,
                    // and the version is saved once per entry.
                    foreach (ZipArchiveEntry entry in _archive.Entries)
                    {
                        if (entry.FullName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith(".deb", StringComparison.OrdinalIgnoreCase))
                        {
                            establismentOperationFlagF = true;

                            string nDestinationPath = Path.GetFullPath(Path.Combine(installerPath, dbInstaller.Id.ToString()));

                            if (nDestinationPath.StartsWith(installerPath, StringComparison.Ordinal))
                            {
                                entry.ExtractToFile(nDestinationPath, true);
                                dbInstaller.Version = installer.Version;
                                await _context.SaveChangesAsync();
                            }
                        }
                    }

                    // A false flag means the archive contained no .msi or .deb entry, even though
                    // config.cfg matched a row.
                    if (!establismentOperationFlagF)
                    {
                        await AuditLogError(auditLog, apiKey);

                        return BadRequest(new { Message = "Corrupted File" });
                    }
                }

                // This runs after the using block has disposed the archive, so the zip file is
                // closed before it is deleted.
                FileHelper.DeleteFolderOrFile(_tempFilePath, _abPath);
            }
            catch (Exception ex)
            {
                await AuditLogError(auditLog, apiKey);
                // The formatted exception message is not returned, and the client always receives
                // the fixed text below.
                ExceptionHandler.GetExceptionMessage(ex, weltaRel.ExceptionHandler.Models.Language.English);

                return BadRequest(new { Message = "File corrupted." });
            }

            // The success entry is written only when the try block completes without an early
            // return or exception.
            await AuditLogInformation(auditLog, apiKey, "POST", "Installers");

            return Ok(new { Message = "Installer installed successfully." });
        }
    }
}
