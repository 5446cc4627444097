/*
 * Serves anonymous downloads of agent installers, update-server bundles, generated installer
 * scripts and an agent configuration file. Each download action first builds an audit entry and
 * looks up the calling user. It then reduces the requested OS flag to a platform family and takes
 * the first matching Installer row from the database context. Finally it streams the file stored
 * under that row's Id in the offline installers folder. Every miss is recorded as a Warning audit
 * entry and answered with 404. Script downloads instead read a template from the same folder and
 * fill its ${Name} placeholders through FieldPattern and ReplaceFieldValues, while CreateConfig
 * writes a small key=value text file in memory.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Valvarel.RemoteAdministrator.AgentService.Extensions;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Models.Helpers;
using Microsoft.EntityFrameworkCore;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.AgentService.Controllers { [Route("api/[controller]")] [ApiController]
[ApiExplorerSettings(IgnoreApi = true)] public class DeploysController : Controller { private readonly
ValvarelDbContext _context; private readonly IWebHostEnvironment _hostingEnvironment;

/// <summary>
/// Matches ${Name} placeholders; the named group captures everything up to the first closing brace,
/// so "${GroupId}" yields "GroupId". It is static and compiled because every script request reuses
/// it.
/// </summary>
private static readonly Regex FieldPattern = new Regex(@"\$\{(?<name>[^}]+)\}", RegexOptions.Compiled);
/// <summary>
/// The database context serves installer lookups and audit writes; the host environment is used
/// only to locate the web root in CreateConfig.
/// </summary>
public DeploysController(IWebHostEnvironment hostingEnvironment, ValvarelDbContext context)
{
    _hostingEnvironment = hostingEnvironment;
    _context = context;
}

/// <summary>
/// Download agent installer for the given platform
/// </summary>
/// <param name="architecture"></param>
/// <param name="language"></param>
/// <param name="osFlag"></param>
/// <param name="agentType"></param>
/// <returns>agent installer</returns>
[HttpGet("{architecture}/{language}/{osFlag}/{agentType}/downloadMsi")]
[AllowAnonymous]
[DisableRequestSizeLimit]
public async Task<IActionResult> DownloadMsi(DeviceArchitecture architecture, Language language, ValvarelOperatingSystemFlag osFlag, AgentType agentType)
{
    // The audit entry is built before any branching so that each exit path only has to set a
    // severity (and sometimes Details) before saving it.
    var auditLog = new AuditLog
    {
        AuditLogActionType = AuditLogActionType.Download,
        HostAddress = this.GetRemoteIpAddressInt(),
        AuditLogDomain = AuditLogDomain.System,
    };
    // The action allows anonymous access, so whatever this lookup returns is passed unchanged to
    // every audit write below.
    var user = await this.FindAuthenticatedUserAsync(_context);

    Installer installer = null;
    // Android, iOS and Arm64 bits count as Linux here, and HasFlag tests single bits. A combined
    // flag that also carries Windows therefore still lands in this first branch, because Windows
    // is checked last.
    var isLinuxFamily = osFlag.HasFlag(ValvarelOperatingSystemFlag.Linux) || osFlag.HasFlag(ValvarelOperatingSystemFlag.Android) || osFlag.HasFlag(ValvarelOperatingSystemFlag.iOS) || osFlag.HasFlag(ValvarelOperatingSystemFlag.Arm64);
    if (isLinuxFamily || osFlag.HasFlag(ValvarelOperatingSystemFlag.MacOS))
    {
        // The request flag is replaced by the flag set for the whole platform, so the query
        // matches any installer whose own OS value is contained in that set. For example, Android
        // and plain Linux requests end up with the same set.
        osFlag = PlatformHelper.GetOperatingSystemFromPlatform(isLinuxFamily ? ValvarelPlatform.Linux : ValvarelPlatform.MacOsx);

        // Only this branch requires a non-empty Version. With no ordering, the database decides
        // which of several matching rows is returned.
        installer = await _context.Installers.FirstOrDefaultAsync(x => x.Architecture == architecture
            && x.Language == language && osFlag.HasFlag(x.ValvarelOperatingSystem)
            && x.AgentType == agentType && !string.IsNullOrEmpty(x.Version)
        );
        if (installer is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        // Installer binaries are stored under their database Id with no extension; the name the
        // client sees is built separately below.
        var offlineFileStorePath = ValvarelWebHost.OfflineInstallersPath();
        var fileDownloadPath = Path.Combine(offlineFileStorePath, installer.Id.ToString());
        if (!System.IO.File.Exists(fileDownloadPath))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        // The three boolean arguments differ per branch: this branch sets the first, the BSD
        // branch the second and the Windows branch the third.
        var fileDownloadName = InstallerModelHelper.GetInstallerFileName(installer, true, false, false);


        // FileShare.Read lets several concurrent downloads open the same installer file.
        var fileStream = new FileStream(fileDownloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // When no Range header exists, FirstOrDefault yields a default pair whose Key is null,
        // which the next check relies on.
        var (key, value) = Request.Headers.FirstOrDefault(x => x.Key == "Range");
        if (key is not null && value.Count > 0)
        {
            try
            {
                // The header value is read as "start,end", e.g. "100,199" gives a range covering
                // bytes 100 through 199 of the file.
                var ranges = value[0].Split(',');
                var start = long.Parse(ranges[0]);
                var end = long.Parse(ranges[1]);
                var range = new RangeHeaderValue(start, end);
                // ByteRangeStreamContent throws InvalidByteRangeException when the range does not
                // overlap the file, which is mapped to 400 below.
                var content = new ByteRangeStreamContent(fileStream, range, "application/octet-stream");
                var downStream = await content.ReadAsStreamAsync();

                return new FileStreamResult(downStream, "application/octet-stream")
                {
                    FileDownloadName = fileDownloadName
                };
            }
            catch (InvalidByteRangeException)
            {
                return BadRequest();
            }
        }


        // Only full downloads reach this point; ranged responses have already returned without
        // writing an audit entry.
        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        auditLog.Details = PlatformHelper.GetOperatingSystemFromPlatformStr(installer.ValvarelOperatingSystem, installer.AgentType, installer.Architecture);
        await _context.CreateAuditLogAsync(auditLog, user);

        return new FileStreamResult(fileStream, "application/octet-stream")
        {
            FileDownloadName = fileDownloadName
        };
    }
    else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.FreeBSD) || osFlag.HasFlag(ValvarelOperatingSystemFlag.NetBSD) || osFlag.HasFlag(ValvarelOperatingSystemFlag.OpenBSD))
    {
        // NetBSD and OpenBSD requests are all served the FreeBSD installer, and no Version check
        // is applied.
        osFlag = ValvarelOperatingSystemFlag.FreeBSD;       
        installer = await _context.Installers.FirstOrDefaultAsync(
            x => x.Architecture == architecture &&
                 x.Language == language &&
                 osFlag.HasFlag(x.ValvarelOperatingSystem) &&
                 x.AgentType == agentType);
        if (installer is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        var offlineFileStorePath = ValvarelWebHost.OfflineInstallersPath();
        var fileDownloadPath = Path.Combine(offlineFileStorePath, installer.Id.ToString());
        if (!System.IO.File.Exists(fileDownloadPath))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        var fileName = InstallerModelHelper.GetInstallerFileName(installer, false, true, false);
        var fileStream = new FileStream(fileDownloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The returned result writes the stream to the response and disposes it afterwards.
        return File(fileStream, "application/octet-stream", fileName);
    }
    else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows))
    {
        osFlag = ValvarelOperatingSystemFlag.Windows;
        installer = await _context.Installers.FirstOrDefaultAsync(
            x => x.Architecture == architecture &&
                 x.Language == language &&
                 osFlag.HasFlag(x.ValvarelOperatingSystem) &&
                 x.AgentType == agentType);
        if (installer is null)
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        var offlineFileStorePath = ValvarelWebHost.OfflineInstallersPath();
        var fileDownloadPath = Path.Combine(offlineFileStorePath, installer.Id.ToString());
        if (!System.IO.File.Exists(fileDownloadPath))
        {
            auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
            await _context.CreateAuditLogAsync(auditLog, user);
            return NotFound();
        }

        var fileName = InstallerModelHelper.GetInstallerFileName(installer, false, false, true);
        var fileStream = new FileStream(fileDownloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(fileStream, "application/octet-stream", fileName);
    }

    // Reached when the flag has none of the bits tested above, for example a zero value.
    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
    await _context.CreateAuditLogAsync(auditLog, user);
    return NotFound();
}

    /// <summary>
    /// Serves the update-server bundle for an OS family, with no architecture or language filter.
    /// Unlike DownloadMsi, macOS is folded into the Linux platform here.
    /// </summary>
    [HttpGet("{osFlag}/downloadUpdateServer")]
    [AllowAnonymous]
    [DisableRequestSizeLimit]
    public async Task<IActionResult> DownloadUpdateServer(ValvarelOperatingSystemFlag osFlag)
    {
        var auditLog = new AuditLog
        {
            AuditLogActionType = AuditLogActionType.Download,
            HostAddress = this.GetRemoteIpAddressInt(),
            AuditLogDomain = AuditLogDomain.System,
        };
        var user = await this.FindAuthenticatedUserAsync(_context);

        if (osFlag.HasFlag(ValvarelOperatingSystemFlag.MacOS) || osFlag.HasFlag(ValvarelOperatingSystemFlag.Linux) ||
            osFlag.HasFlag(ValvarelOperatingSystemFlag.Android) || osFlag.HasFlag(ValvarelOperatingSystemFlag.iOS) ||
            osFlag.HasFlag(ValvarelOperatingSystemFlag.Arm64))
        {
            osFlag = PlatformHelper.GetOperatingSystemFromPlatform(ValvarelPlatform.Linux);

            // The installer row is chosen by OS and agent type only, and here again a non-empty
            // Version is required.
            var installer = await _context.Installers.FirstOrDefaultAsync(
                x => osFlag.HasFlag(x.ValvarelOperatingSystem) && !string.IsNullOrEmpty(x.Version)
                     && x.AgentType == AgentType.UpdateServer);
            if (installer is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var offlineFileStorePath = ValvarelWebHost.OfflineInstallersPath();
            var fileDownloadPath = Path.Combine(offlineFileStorePath, installer.Id.ToString());
            if (!System.IO.File.Exists(fileDownloadPath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // The download name is fixed and does not depend on the installer row found.
            var fileDownloadName = "csc_win_update_server_installer_bundle.7z";
            var fileStream = new FileStream(fileDownloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            var (key, value) = Request.Headers.FirstOrDefault(x => x.Key == "Range");
            if (key is not null && value.Count > 0)
            {
                try
                {
                    // The standard "bytes=start-end" syntax is tried first and the comma form
                    // ("100,199") is the fallback. A bad number or a missing second part throws,
                    // and the catch clauses below turn that into 400.
                    if (!RangeHeaderValue.TryParse(value[0], out var range))
                    {
                        var ranges = value[0].Split(',');
                        var start = long.Parse(ranges[0]);
                        var end = long.Parse(ranges[1]);
                        range = new RangeHeaderValue(start, end);
                    }
                    var content = new ByteRangeStreamContent(fileStream, range, "application/x-7z-compressed");
                    var downStream = await content.ReadAsStreamAsync();

                    return new FileStreamResult(downStream, "application/x-7z-compressed")
                    {
                        FileDownloadName = fileDownloadName
                    };
                }
                catch (InvalidByteRangeException)
                {
                    return BadRequest();
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    return BadRequest();
                }
            }


            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            auditLog.Details = PlatformHelper.GetOperatingSystemFromPlatformStr(installer.ValvarelOperatingSystem, installer.AgentType, installer.Architecture);
            await _context.CreateAuditLogAsync(auditLog, user);

            return new FileStreamResult(fileStream, "application/x-7z-compressed")
            {
                FileDownloadName = fileDownloadName
            };
        }
        else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.FreeBSD))
        {
            // Only the FreeBSD bit is tested in this method, so NetBSD or OpenBSD flags fall
            // through to 404.
            osFlag = ValvarelOperatingSystemFlag.FreeBSD;
            
            var installer = await _context.Installers.FirstOrDefaultAsync(
                x => osFlag.HasFlag(x.ValvarelOperatingSystem) && x.AgentType == AgentType.UpdateServer);
            if (installer is null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var offlineFileStorePath = ValvarelWebHost.OfflineInstallersPath();
            var fileDownloadPath = Path.Combine(offlineFileStorePath, installer.Id.ToString());
            if (!System.IO.File.Exists(fileDownloadPath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var fileDownloadName = "csc_linux_update_server_installer_bundle.zip";
            var fileStream = new FileStream(fileDownloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // This branch serves a zip with no Range handling and writes no success audit entry.
            return new FileStreamResult(fileStream, "application/zip")
            {
                FileDownloadName = fileDownloadName
            };
        }

        // Any flag matching neither family is audited as a warning and answered with 404.
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, user);
        return NotFound();
}

/// <summary>
/// The raw groupId query value is passed to CreateConfig without the GUID check that CreateScript
/// applies. A missing parameter converts to null, so the InstallLocation line is then left out.
/// </summary>
[HttpGet("createConfigPublic")]
[AllowAnonymous]
public async Task<IActionResult> CreateConfigurationFilePublic()
{
    var groupId = Request.Query["groupId"];
    return CreateConfig(groupId);
}

/// <summary>
/// Downloads an agent installer script in the language, operating system and agent type requested
/// </summary>
/// <returns>agent installer script</returns>
[HttpGet("{language}/{operatingSystem}/{agentType}/downloadInstallerScript")]
[AllowAnonymous]
public async Task<IActionResult> CreateScript(Language language, ValvarelOperatingSystem operatingSystem, AgentType agentType)
{
    // Script downloads are audited with the AgentRedeploy action type rather than Download.
    var auditLog = new AuditLog
    {
        AuditLogActionType = AuditLogActionType.AgentRedeploy,
        HostAddress = this.GetRemoteIpAddressInt(),
        AuditLogDomain = AuditLogDomain.System,
    };
    var user = await this.FindAuthenticatedUserAsync(_context);

    var groupId = Request.Query["groupId"].ToString();

    // Any value that is not a non-empty GUID becomes an empty string, so the ${GroupId}
    // placeholder is filled with nothing.
    if (!Guid.TryParse(groupId, out var guidResult) || guidResult == Guid.Empty)
    {
        groupId = string.Empty;
    }

    // No script exists for the update server, so the request is audited as a warning and rejected.
    if (agentType == AgentType.UpdateServer)
    {
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, user);
        return BadRequest();
    }

    var scriptName = string.Empty;
    string newFileName = string.Empty;
    var fileType = string.Empty;

    // Linux, macOS and FreeBSD share one shell template, and the four Windows variants share one
    // batch template. Any other OS value is rejected below.
    if (operatingSystem == ValvarelOperatingSystem.Linux || operatingSystem == ValvarelOperatingSystem.MacOS || operatingSystem == ValvarelOperatingSystem.FreeBSD)
    {
        fileType = "sh";
        newFileName = "LansaRa_Linux_Installer" + "." + fileType;
    }
    else if (operatingSystem == ValvarelOperatingSystem.Windows || operatingSystem == ValvarelOperatingSystem.WindowsRT || operatingSystem
        == ValvarelOperatingSystem.WindowsCE || operatingSystem == ValvarelOperatingSystem.WindowsServer)
    {
        fileType = "bat";
        newFileName = "LansaRa_Windows_Installer" + "." + fileType;
    }
    else
    {
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, user);
        return BadRequest();
    }

    // The template on disk uses a common base name plus the extension, while the client receives a
    // family-specific name.
    scriptName = "LansaRa_Installer" + "." + fileType;

    var offlineFileStorePath = ValvarelWebHost.OfflineInstallersPath();
    var fileDownloadPath = Path.Combine(offlineFileStorePath, scriptName);
    if (!System.IO.File.Exists(fileDownloadPath))
    {
        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
        await _context.CreateAuditLogAsync(auditLog, user);
        return NotFound();
    }

    MemoryStream fileStream;
    // The template is read in full and rebuilt in memory, so the file on disk is never changed.
    using (var scriptStream = new StreamReader(fileDownloadPath))
    {
        fileStream = new MemoryStream();
        var fileText = scriptStream.ReadToEnd();
        // Each ${Name} match is replaced by the value from ReplaceFieldValues; for example,
        // "${GroupId}" becomes the validated groupId, or empty.
        fileText = FieldPattern.Replace(fileText, m => ReplaceFieldValues(m.Groups["name"].Value, agentType, groupId, language));
        if (fileType == "sh")
        {
            //linux always use /n so to avoid  bad interpreter see this  Page.Replace("\r\n", "\n");
            fileText = fileText.Replace("\r\n", "\n");
        }

        var newFileContent = new UTF8Encoding(true).GetBytes(fileText);
        // The bytes are buffered in a MemoryStream and then copied out with ToArray for the
        // response.
        fileStream.Write(newFileContent, 0, newFileContent.Length);

        auditLog.AuditLogSeverity = AuditLogSeverity.Information;
        await _context.CreateAuditLogAsync(auditLog, user);

        // The content type follows the extension, giving application/x-sh or application/x-bat.
        return File(fileStream.ToArray(), "application/x-" + fileType, newFileName);
    }
}

/// <summary>
/// Replaces values in the install scripts directly without editing files
/// </summary>
/// <param name="scriptText">the field selected from the compiled regex script</param>
/// <param name="agentType">agent type</param>
/// <param name="groupId">the enterprise the agent should belong to</param>
/// <param name="culture">the language user prefers for the message output to cmd</param>
/// <returns>the replaced string Example: If scriptText = "Language" replaced with the numeric value of culture</returns>
private string ReplaceFieldValues(string scriptText, AgentType agentType, string groupId, Language culture = Language.Turkish)
{
    // English gets the English texts; every other language value gets the alternative wording in
    // each message case.
    var langIsEnglish = culture == Language.English;
    switch (scriptText)
    {
        // Numeric placeholders use the enum's underlying integer, so the script receives a number
        // rather than a name.
        case "AgentType":
            return ((int)agentType).ToString();
        case "AppName":
            // Takes the app-type flag derived from the agent type and uses its name in lower case.
            return agentType.GetAppTypeFlag().ToString().ToLowerInvariant();
        case "GroupId":
            return groupId;
        case "Language":
            return ((int)culture).ToString();
        case "SuperUser":
            return langIsEnglish ? "Installation of LansaRa must be run as superuser/root" : "LansaRa'un kurulumu root/superuser ile yapılmalı";
        case "URL":
            // When no host and port is configured, the placeholder becomes empty rather than the
            // text "null".
            return ValvarelWebHost.GetHostAndPort() ?? "";
        case "Installing":
            return langIsEnglish ? "Installing LansaRa Agent..." : "LansaRa indiriliyor...";
        case "UnsupportedOS":
            return langIsEnglish ? "Unsupported OS detected" : "Desteklenmeyen işletim sistemi";
        case "Failed":
            return langIsEnglish ? "Installation failed with error code:" : "Yükleme bir hatayla sonuçlandı. Hata Kodu:";
    }

    // An unknown placeholder name is replaced by an empty string instead of being left in the
    // script.
    return string.Empty;
}

/// <summary>
/// Create a new configuration file for agent instalaltion
/// </summary>
/// <param name="groupId"></param>
/// <returns>config file</returns>
private FileStreamResult CreateConfig(string groupId)
{
    // The returned file contains two or three lines: the agent service address, the secret key
    // and, when a groupId was given, InstallLocation.
    var secretKey = ValvarelWebHost.GetSecretKey();
    var staticFilePath = Directory.CreateDirectory(_hostingEnvironment.WebRootPath + "\\CreateConfig").FullName;
    const string fileName = "config.cfg";

    
    var hostAndPort = Request.Query["hostAndPort"];
    var protocol = "http"; 
    if (string.IsNullOrEmpty(hostAndPort))
    {
        hostAndPort = ValvarelWebHost.GetAgentServiceHostAndPort();
    }
    else
    {
        if (CertificatesHelper.IsHttpsEnable())
        {
            protocol = "https";
        }
        hostAndPort = $"{protocol}://{hostAndPort}";
    }

    var stream = new MemoryStream();
    // leaveOpen keeps the MemoryStream usable after the writer is disposed; disposing the writer
    // flushes the lines into it.
    using (var writer = new StreamWriter(stream, leaveOpen: true))
    {
        writer.WriteLine($"RemoteHostAddresses={hostAndPort}");
        writer.WriteLine($"RemoteSecretKey={secretKey}");
        if (!string.IsNullOrEmpty(groupId))
        {
            writer.WriteLine($"InstallLocation={groupId}");
        }
    }

    HttpContext.Response.ContentType = "text/plain";
    // Exposing Content-Disposition lets browser scripts on another origin read the download file
    // name.
    HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");

    // The stream is rewound because writing left its position at the end, and the result reads
    // from the current position.
    stream.Position = 0;
    return new FileStreamResult(stream, "text/plain")
    {
        FileDownloadName = fileName
    };
}
} }
