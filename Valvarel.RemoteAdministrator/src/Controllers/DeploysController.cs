/*
 * Serves the deployment area of the web API: it queues installer-package builds, hands out agent
 * configuration files, installer binaries, generated installer scripts and a self-extracting
 * online installer, queues remote installs by IP and manages mobile registration links. Most
 * actions follow the same shape: build an AuditLog with the action type, the caller's address and
 * the Deploy domain, resolve the signed-in user, check page permission, do the work, then set the
 * log's severity and write it with CreateAuditLogAsync before returning. Installer and package
 * files live in the folder given by ValvarelWebHost.OfflineInstallersPath and are named by the
 * Installer or Deployment row id, so rows and files must stay in step. Host addresses handed to
 * agents get an http or https prefix chosen by CertificatesHelper.IsHttpsEnable, and
 * DownloadDeployment relies on that same stored prefix to pick a deployment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.Helpers;
using Valvarel.RemoteAdministrator.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using System.Diagnostics;
using Microsoft.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;

namespace Valvarel.RemoteAdministrator.Controllers
{

    /// <summary>
    /// Every action requires an authenticated caller unless it carries AllowAnonymous, which
    /// DownloadBatFile, CreateConfigurationFilePublic, DownloadMsi and DownloadDeployment do. All
    /// actions share the "default" rate-limit policy, and the controller is left out of API
    /// explorer output.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableRateLimiting("default")]
    public class DeploysController : Controller
    {
        private readonly IWebHostEnvironment _hostingEnvironment;
        private readonly ValvarelDbContext _context;
        private readonly IMapper _mapper;
        /// <summary>
        /// Used by the actions that bind a request body: when model validation fails they return
        /// whatever HandleAsync produces, passing in the prepared audit entry and user, instead of
        /// continuing.
        /// </summary>
        private readonly HandleExceededInputControlHelper _inputControlHelper;

        /// <summary>
        /// All dependencies come from dependency injection; the one DbContext serves every query
        /// and every audit write made during a request.
        /// </summary>
        public DeploysController(IWebHostEnvironment hostingEnvironment, ValvarelDbContext context, IMapper mapper, HandleExceededInputControlHelper inputControlHelper)
        {
            _hostingEnvironment = hostingEnvironment;
            _context = context;
            _mapper = mapper;
            _inputControlHelper = inputControlHelper;
        }

        /// <summary>
        /// Records one Deployment per requested platform (or reuses one on retry), then schedules
        /// the package build to run in the background and answers Ok(true) at once.
        /// </summary>
        [HttpPost("createInstallerPackage")]
        public async Task<IActionResult> CreateInstallerPackage([FromBody] CreateInstallerDto createInstallerDto)
        {
            // Severity and Details are filled in later according to the outcome, and the entry is
            // written on each exit path below.
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType   = AuditLogActionType.Create,
                HostAddress          = this.GetRemoteIpAddressInt(),
                AuditLogDomain       = AuditLogDomain.Deploy,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            // Validation failure is handled before the permission check, and the audit entry has
            // no severity yet when it reaches the helper.
            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined, auditLog);

            // The edition is forced to EndpointSecurity whatever the client sent; this value is
            // copied into every new Deployment and handed to the scheduled job.
            createInstallerDto.Edition = AgentType.EndpointSecurity;

            var deployments = new List<Guid>();
            var auditLogValues = new List<string>();
            // A retry reuses the existing deployment named by Id, which is parsed with Guid.Parse,
            // and creates no rows. auditLogValues stays empty, so the audit Details becomes an
            // empty string, and Host keeps the value sent by the client without the scheme prefix
            // added below.
            if (createInstallerDto.IsTryAgain)
            {
                var deployment = _context.Deployments.FirstOrDefault(x => x.Id == Guid.Parse(createInstallerDto.Id));
                deployments.Add(deployment.Id);
            }
            else
            {
                // Guid.Empty means no group. Any other group needs a permission result with no
                // message and IsAdmin set; otherwise the call logs Error (message case) or Warning
                // (non-admin case) and returns BadRequest.
                if (createInstallerDto.GroupId != Guid.Empty)
                {
                    var userPermission = await UserHelper.IsUserHasPermissionOnGroup(_context, user, createInstallerDto.GroupId,null, GroupPermissionType.GroupProcess);

                    if (!String.IsNullOrEmpty(userPermission.Message))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return BadRequest(userPermission.Message);
                    }

                    if (!userPermission.IsAdmin)
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return BadRequest("PermissionError");
                    }
                }

                var protocol = "http";
                if (CertificatesHelper.IsHttpsEnable())
                {
                    protocol = "https";
                }
                createInstallerDto.Host = $"{protocol}://{createInstallerDto.Host}";

                // One Deployment row per requested platform number; PlatformHelper maps each
                // number to an architecture and an operating-system flag set.
                foreach (var platform in createInstallerDto.Platforms)
                {
                    var architecture = PlatformHelper.GetArchitectureFromPlatform(platform);
                    var operatingSystem = PlatformHelper.GetOperatingSystemFromPlatform(platform);
                    // An Amd64 platform other than platform 1 also gets the Arm64 bit. For
                    // example, a platform 3 that resolves to Amd64 stores its OS flags OR Arm64,
                    // while platform 1 keeps its flags unchanged.
                    if (architecture == DeviceArchitecture.Amd64 && platform != 1)
                        operatingSystem |= ValvarelOperatingSystemFlag.Arm64;         

                    // A GroupId of Guid.Empty is stored as null, which is the value
                    // DownloadDeployment queries for when no groupId is given.
                    var deployment = new Deployment()
                    {
                        AgentType = createInstallerDto.Edition,
                        Architecture = architecture,
                        ValvarelOperatingSystem = operatingSystem,
                        Host = createInstallerDto.Host,
                        Language = createInstallerDto.Language,
                        Status = DeploymentStatus.Waiting,
                        GroupId = createInstallerDto.GroupId == Guid.Empty ? (Guid?) null : createInstallerDto.GroupId
                    };
                    _context.Deployments.Add(deployment);
                    // The id is read right after Add and before SaveChangesAsync, so the list
                    // depends on the Guid key being assigned as soon as the entity is tracked.
                    deployments.Add(deployment.Id);
                    auditLogValues.Add(PlatformHelper.GetOperatingSystemFromPlatformStr(deployment.ValvarelOperatingSystem, deployment.AgentType, deployment.Architecture));
                }

                // One save covers all platforms, so the rows exist before the job scheduled below
                // runs.
                await _context.SaveChangesAsync();
            }

            // The build runs on the workflow scheduler after a 10-second delay. The closure
            // captures the deployments list, the DTO with its prefixed Host, and the user's
            // culture (null when there is no user). The response does not wait for the build.
            WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(10), async () =>
            {
                await new LansaRaInstaller().CreateInstallerPackage(deployments, createInstallerDto, user?.Culture);
            }, true);

            auditLog.AuditLogSeverity       = AuditLogSeverity.Information;
            // Details is a comma-joined list with one description per created deployment, so two
            // platforms give two entries separated by a comma; on retry it is empty.
            auditLog.Details                = String.Join(",", auditLogValues);
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Anonymous download of a fixed batch file from the offline installers folder, or NotFound
        /// when the file is absent. The stream, opened with FileShare.Read, is handed to the file
        /// result, which disposes it after the response is written.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("ipDeploymentBatFile")]
        public async Task<IActionResult> DownloadBatFile()
        {
            string filePath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), "lansara_ip_installation_config.bat" );
            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return File(stream, "application/x-bat", "LansaRa Ip Installation Config.bat");
        }

        /// <summary>
        /// Builds a self-extracting online installer on demand. It downloads the online setup
        /// executable, writes a config with the agent host and secret key, writes a self-extractor
        /// config and a batch script, runs the script to archive and join the pieces, then streams
        /// the result. Each step reads files produced by the step before, so their order cannot
        /// change.
        /// </summary>
        [HttpGet("createOnlineInstaller")]
        public async Task<IActionResult> CreateOnlineInstaller()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined);

            string executableLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Every call writes into this one folder under the web root with fixed file names,
            // replacing the files left by the previous call.
            string InstallerPath = Directory.CreateDirectory(_hostingEnvironment.WebRootPath + "\\OnlineInstaller").FullName;

            StringValues hostAndPort = Request.Query["hostAndPort"];
            StringValues language = Request.Query["language"];
            // The language value ends up in file names and in batch script lines, so it is limited
            // to letters, digits, underscore and hyphen. Because the pattern uses *, an empty
            // language passes and produces names ending in a hyphen, such as
            // "lansara-endpointsecurity-online-setup-.exe".
            if (!Regex.IsMatch(language.ToString(), "^[A-Za-z0-9_-]*$"))
            {
                return BadRequest();
            }
            var edition = AgentType.EndpointSecurity;
            var secretKey = ValvarelWebHost.GetSecretKey();
            var configCfgFileName = "config.cfg";
            var configTxtFileName = "config.txt";
            var sfxArchiveFileName = "LansaRa.SfxHandler.exe";
            var archiveCreaterName = "LansaRa.ArchiveCreater.exe";
            var batFilePath = Path.Combine(InstallerPath, "valvarelBatch.bat");
            // Example: language "en" gives onlineInstallerFileName
            // "lansara-endpointsecurity-online-setup-x64-x86-en", downloadFileUrl with ".exe"
            // appended, and sfxFileName "lansara-endpointsecurity-online-setup-en.exe". The
            // edition argument changes neither name.
            var onlineInstallerFileName = FindOnlineInstaller(Convert.ToInt32(edition), language);
            var downloadFileUrl = $"{onlineInstallerFileName}.exe";
            var sfxFileName = GetOnlineInstallerSfxName(Convert.ToInt32(edition), language);
            string protocol = "http";

            if (CertificatesHelper.IsHttpsEnable())
            {
                protocol = "https";
            }

            // The setup executable is fetched synchronously into the folder under its
            // downloadFileUrl name; if the download throws, none of the files below are written.
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(new Uri($"https://downloads.example/{downloadFileUrl}"), Path.Combine(InstallerPath, downloadFileUrl));
            }

            // config.cfg holds the agent's RemoteHostAddresses (the hostAndPort query value with
            // the scheme from this server's HTTPS setting) and RemoteSecretKey. The script packs
            // it into the archive next to the setup executable.
            using (FileStream fs = new FileStream(Path.Combine(InstallerPath, configCfgFileName), FileMode.Create, FileAccess.ReadWrite))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.WriteLine("RemoteHostAddresses=" + protocol + "://" + hostAndPort);
                    writer.WriteLine("RemoteSecretKey=" + secretKey);
                }
            }

            // config.txt is the self-extractor configuration block. It names the setup executable
            // to run after extraction, with no progress window, and the script places its text
            // between the extractor module and the archive.
            using (FileStream fs = new FileStream(Path.Combine(InstallerPath, configTxtFileName), FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.WriteLine(";!@Install@!UTF-8!");
                    writer.WriteLine("ExecuteFile=\"{0}\"", downloadFileUrl );
                    writer.WriteLine("Progress=\"no\"");
                    writer.WriteLine(";!@InstallEnd@!");
                }
            }

            // The script first deletes the archive and final executable from any earlier run. It
            // then calls the archiver found next to the entry assembly to pack the setup
            // executable and config.cfg into a .7z. Last, copy /b joins the extractor module,
            // config.txt and the archive, in that order, into sfxFileName.
            using (FileStream fs = new FileStream(batFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.WriteLine("del \"{0}.7z\"", Path.Combine(InstallerPath, onlineInstallerFileName));
                    writer.WriteLine("del \"{0}\"", Path.Combine(InstallerPath, sfxFileName));
                    writer.WriteLine("\"{0}\" a \"{1}.7z\" \"{2}\" + \"{3}\" -mx -mf=BCJ2", Path.Combine(executableLocation, archiveCreaterName), Path.Combine(InstallerPath, onlineInstallerFileName), Path.Combine(InstallerPath, downloadFileUrl), Path.Combine(InstallerPath, configCfgFileName));
                    writer.WriteLine("copy /b \"{0}\" + \"{1}\" + \"{2}.7z\" \"{3}\"", Path.Combine(executableLocation, sfxArchiveFileName), Path.Combine(InstallerPath, configTxtFileName), Path.Combine(InstallerPath, onlineInstallerFileName), Path.Combine(InstallerPath, sfxFileName));
                }
            }

            // UseShellExecute lets the .bat path be started directly. The request blocks in
            // WaitForExit until the script finishes, because the file opened below exists only
            // afterwards. The exit code is not read, so a failed run shows up only when
            // FileMode.Open cannot find the output file.
            var psi = new ProcessStartInfo();
            psi.FileName = batFilePath;
            psi.UseShellExecute = true;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            var p = Process.Start(psi);

            p?.WaitForExit();

            // Content-Disposition is exposed through CORS so a browser client can read the
            // download name set by FileDownloadName.
            HttpContext.Response.ContentType = "application/octect-stream";
            HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
            var stream = new FileStream(Path.Combine(InstallerPath,sfxFileName), FileMode.Open, FileAccess.Read, FileShare.Read);
            var result = new FileStreamResult(stream, "application/octect-stream")
            {
                FileDownloadName = sfxFileName
            };

            return result;
        }

        /// <summary>
        /// Authenticated config download. A groupId that is not a Guid is dropped, so no
        /// InstallLocation line is written, and the group check then runs with Guid.Empty, the
        /// value TryParse leaves in groupId on failure.
        /// </summary>
        [HttpGet("createConfig")]
        public async Task<IActionResult> CreateConfigurationFile()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined);

            var groupIdStr = Request.Query["groupId"].ToString();
            var isGuidValid = Guid.TryParse(groupIdStr, out Guid groupId);
            if (!isGuidValid)
            {
                groupIdStr = string.Empty;
            }

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, null, new List<Guid> { groupId });
            return CreateConfig(groupIdStr);
        }

        /// <summary>
        /// Builds config.cfg in memory for the agent: RemoteHostAddresses, RemoteSecretKey and,
        /// when groupId is non-empty, InstallLocation set to that value. Both the authenticated and
        /// the public config endpoints call it.
        /// </summary>
        private FileStreamResult CreateConfig(string groupId)
        {
            var secretKey = ValvarelWebHost.GetSecretKey();
            var InstallerPath = Directory.CreateDirectory(_hostingEnvironment.WebRootPath + "\\CreateConfig").FullName;
            var configCfgFileName = "config.cfg";
            StringValues hostAndPort = Request.Query["hostAndPort"];
            string protocol = "http";

            if (String.IsNullOrEmpty(hostAndPort))
            {
                var appsettings = AppSettingsHelper.GetAppSettingsObject();
                var proxyUrl = appsettings.Valvarel.AgentServiceProxyUrl;
                if (String.IsNullOrEmpty(proxyUrl))
                {
                    hostAndPort = ValvarelWebHost.GetAgentServiceHostAndPort();
                }
                else
                {
                    hostAndPort = ValvarelWebHost.GetValvarelHost(proxyUrl) + ":" + ValvarelWebHost.GetValvarelPort(proxyUrl).ToString();
                    if (CertificatesHelper.IsHttpsEnable())
                    {
                        protocol = "https";
                    }
                    hostAndPort = $"{protocol}://{hostAndPort}";
                }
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
            // leaveOpen keeps the MemoryStream usable after the writer is disposed, which also
            // flushes it. Position is then reset to 0 so the result streams the file from its
            // first byte.
            using (StreamWriter writer = new StreamWriter(stream, leaveOpen: true))
            {
                writer.WriteLine("RemoteHostAddresses=" + hostAndPort);
                writer.WriteLine("RemoteSecretKey=" + secretKey);
                if (!string.IsNullOrEmpty(groupId))
                {
                    writer.WriteLine("InstallLocation=" + groupId);
                }
            }

            HttpContext.Response.ContentType = "text/plain";
            HttpContext.Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
            stream.Position = 0;
            var result = new FileStreamResult(stream, "text/plain")
            {
                FileDownloadName = configCfgFileName
            };
            return result;
        }

        /// <summary>
        /// Anonymous variant of createConfig. The raw groupId query value is passed straight to
        /// CreateConfig. When the parameter is missing, StringValues converts to null and no
        /// InstallLocation line is written.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("createConfigPublic")]
        public async Task<IActionResult> CreateConfigurationFilePublic()
        {
            StringValues groupId = Request.Query["groupId"];

            var result = CreateConfig(groupId);

            return result;
        }

        /// <summary>
        /// Returns the host and port agents should contact: taken from AgentServiceProxyUrl when
        /// that setting is non-empty, otherwise from the agent service host-and-port. Both
        /// anonymous objects use the same property names, which become the JSON keys.
        /// </summary>
        [HttpGet("getProperties")]
        public async Task<IActionResult> GetProperties()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Deploy);
            var appsettings = AppSettingsHelper.GetAppSettingsObject();
            var proxyUrl = appsettings.Valvarel.AgentServiceProxyUrl;
            if (String.IsNullOrEmpty(proxyUrl))
            {
                var valvarelHostAndPort = ValvarelWebHost.GetAgentServiceHostAndPort();
                var valvarelPropertiesNoProxy = new
                {
                    ValvarelHost = ValvarelWebHost.GetValvarelHost(valvarelHostAndPort),
                    ValvarelPort = ValvarelWebHost.GetValvarelPort(valvarelHostAndPort)
                };
                return Ok(valvarelPropertiesNoProxy);
            }
            else
            {
                var valvarelPropertiesProxy = new
                {
                    ValvarelHost = ValvarelWebHost.GetValvarelHost(proxyUrl),
                    ValvarelPort = ValvarelWebHost.GetValvarelPort(proxyUrl),
                };
                return Ok(valvarelPropertiesProxy);
            }

        }

        /// <summary>
        /// Same host and port choice as GetProperties, plus the editions allowed by licences and
        /// the installers whose files are present on disk.
        /// </summary>
        [HttpGet("getExtendedProperties")]
        public async Task<IActionResult> GetExtendedProperties()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);
            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Deploy);

            // Collects the distinct AppType values across all licences. EndpointSecurity is the
            // only edition that can be offered, and it is added once if any of those values
            // contains its bit.
            List<AppTypeFlag> apptypeList = await _context.Licenses.Select(x => x.AppType).Distinct().ToListAsync();

            var availableEditions = new List<int>();
            if (apptypeList.Any(x => x.HasFlag(AppTypeFlag.EndpointSecurity)))
                availableEditions.Add((int) AgentType.EndpointSecurity);

            // An installer row with a non-empty Version whose file (named by the row id in the
            // offline folder) is missing gets Version cleared, and the change is saved. It then
            // drops out of this response and of every later query that filters on Version,
            // including the Windows lookup in DownloadMsi.
            var installersCheck = await _context.Installers.Where(x => x.Version != null && x.Version != string.Empty).ToListAsync();
            var InstallerPath = ValvarelWebHost.OfflineInstallersPath();
            foreach (var installer in installersCheck)
            {
                var filePath = Path.Combine(InstallerPath, installer.Id.ToString());
                if (!System.IO.File.Exists(filePath))
                {
                    installer.Version = null;
                }
            }

            await _context.SaveChangesAsync();

            // Only architecture, OS flags and language are returned for each installer, and
            // duplicates are kept.
            var installers = installersCheck.Where(x => x.Version != null)
                                        .Select(x => new
                                        {
                                            x.Architecture, 
                                            x.ValvarelOperatingSystem, 
                                            x.Language
                                        })
                                        .ToList();

            var appsettings = AppSettingsHelper.GetAppSettingsObject();
            var proxyUrl = appsettings.Valvarel.AgentServiceProxyUrl;
            if (String.IsNullOrEmpty(proxyUrl))
            {
                var agentServiceHostAndPort = ValvarelWebHost.GetAgentServiceHostAndPort();
                var valvarelPropertiesNoProxy = new
                {
                    ValvarelHost = ValvarelWebHost.GetValvarelHost(agentServiceHostAndPort),
                    ValvarelPort = ValvarelWebHost.GetValvarelPort(agentServiceHostAndPort),
                    Availableditions = availableEditions,
                    Installers = installers
                };
                return Ok(valvarelPropertiesNoProxy);
            }
            else
            {
                var valvarelPropertiesProxy = new
                {
                    ValvarelHost = ValvarelWebHost.GetValvarelHost(proxyUrl),
                    ValvarelPort = ValvarelWebHost.GetValvarelPort(proxyUrl),
                    Availableditions = availableEditions,
                    Installers = installers
                };
                return Ok(valvarelPropertiesProxy);
            }

        }

        /// <summary>
        /// Queues a remote install to the address in the request body. It checks page and group
        /// permission as CreateInstallerPackage does, creates a waiting Deployment server task,
        /// stores the task's id in the request object, and enqueues that object on
        /// RemoteInstallerWithIp.
        /// </summary>
        [HttpPost("remoteInstallationByIp")]
        public async Task<IActionResult> RemoteInstallationByIpTask([FromBody] IpInstallationProperty ipInstallationProperty)
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType      = AuditLogActionType.Remote,
                HostAddress             = this.GetRemoteIpAddressInt(),
                AuditLogDomain          = AuditLogDomain.Deploy,
            };


            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }
            UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined, auditLog);

            ipInstallationProperty.Edition = AgentType.EndpointSecurity;

            if (ipInstallationProperty.GroupId != Guid.Empty)
            {
                var userPermission = await UserHelper.IsUserHasPermissionOnGroup(_context, user, ipInstallationProperty.GroupId, null, GroupPermissionType.GroupProcess);

                // A permission message is logged as Warning here, whereas CreateInstallerPackage
                // logs the same case as Error.
                if (!String.IsNullOrEmpty(userPermission.Message))
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest(userPermission.Message);
                }

                if (!userPermission.IsAdmin)
                {
                    auditLog.AuditLogSeverity = AuditLogSeverity.Warning;
                    await _context.CreateAuditLogAsync(auditLog, user);
                    return BadRequest("PermissionError");
                }
            }

            // The task is saved before Enqueue, so its row is already in the database when the
            // queued request, which carries TaskIdOfProperty, is picked up.
            var serverTask = ServerTaskHelper.CreateServerTask("Remote Installation", ServerTaskStatus.Waiting, ServerTaskType.Deployment);
            ipInstallationProperty.TaskIdOfProperty = serverTask.Id;
            _context.ServerTasks.Add(serverTask);

            await _context.SaveChangesAsync();

            RemoteInstallerWithIp.Enqueue(ipInstallationProperty);

            auditLog.AuditLogSeverity       = AuditLogSeverity.Information;
            // Details records the target RemoteIpAddress taken from the body.
            auditLog.Details                = ipInstallationProperty.RemoteIpAddress;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok(true);
        }

        /// <summary>
        /// Builds the online setup base name without an extension. The edition is not used, the
        /// product part is always "endpointsecurity", and the language is inserted as given.
        /// </summary>
        private string FindOnlineInstaller(int edition, string language)
        {
            var fileName = "";

            var productName = "endpointsecurity";

            fileName = String.Format("lansara-{0}-online-setup-x64-x86-{1}", productName, language);

            return fileName;
        }

        /// <summary>
        /// Name of the final self-extracting file. Unlike FindOnlineInstaller's name, it has no
        /// architecture part and ends in ".exe".
        /// </summary>
        private string GetOnlineInstallerSfxName (int edition, string language)
        {
            var fileName = "";

            var productName = "endpointsecurity";

            fileName = String.Format("lansara-{0}-online-setup-{1}.exe", productName, language);

            return fileName;
        }

        /// <summary>
        /// Anonymous installer download chosen by route values. Windows-family flags are replaced
        /// by a fixed platform's flag set, then served by the shared lookup at the end, which
        /// supports Range and writes an audit entry. Linux and macOS are looked up and returned
        /// inside their own branches without Range handling, and any other flag ends in NotFound.
        /// </summary>
        [AllowAnonymous]
        [DisableRequestSizeLimit]
        [HttpGet("{architecture}/{language}/{osFlag}/{agentType}/downloadMsi")]
        public async Task<IActionResult> DownloadMsi(
            DeviceArchitecture  architecture,
            Language            language,
            ValvarelOperatingSystemFlag osFlag,
            AgentType           agentType
        )
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType      = AuditLogActionType.Download,
                HostAddress             = this.GetRemoteIpAddressInt(),
                AuditLogDomain          = AuditLogDomain.Deploy,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            // Branch order settles overlapping flags: a value with both Windows10 and Linux bits
            // is treated as Windows. Windows10, Windows11, WindowsServer and Arm64 all map to
            // platform 3's flag set, and Windows7 maps to platform 1's.
            if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows10)
                || osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows11)
                || osFlag.HasFlag(ValvarelOperatingSystemFlag.WindowsServer)
                || osFlag.HasFlag(ValvarelOperatingSystemFlag.Arm64)
            )
            {
                osFlag = PlatformHelper.GetOperatingSystemFromPlatform(3);
            }
            else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows7))
            {
                osFlag = PlatformHelper.GetOperatingSystemFromPlatform(1);
            }
            else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Linux))
            {
                osFlag = ValvarelOperatingSystemFlag.Linux;
                // osFlag.HasFlag(x.ValvarelOperatingSystem) matches a row only when every OS bit
                // of the row is inside osFlag. With osFlag exactly Linux, a row flagged Linux
                // matches, but a row flagged Linux plus another system does not. Unlike the
                // Windows lookup, Version is not checked here.
                Models.Installer? installer1 = await _context.Installers.FirstOrDefaultAsync(x => x.Architecture == architecture && x.Language == language && osFlag.HasFlag(x.ValvarelOperatingSystem) && x.AgentType == agentType);

                if (installer1 is not null)
                {
                    var filePath1 = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer1.Id.ToString());
                    if (!System.IO.File.Exists(filePath1))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return NotFound();
                    }

                    // The Linux and macOS branches pass different flag combinations to
                    // GetInstallerFileName than the Windows path at the end of the method.
                    var fileName1 = InstallerModelHelper.GetInstallerFileName(installer1, false, true, false);

                    var stream1 = new FileStream(filePath1, FileMode.Open, FileAccess.Read, FileShare.Read);

                    // A successful Linux download returns here without writing an audit entry; the
                    // macOS branch below does the same.
                    return File(stream1, "application/octet-stream", fileName1);
                }

                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.MacOS))
            {
                osFlag = ValvarelOperatingSystemFlag.MacOS;
                Models.Installer? installer2 = await _context.Installers.FirstOrDefaultAsync(x => x.Architecture == architecture && x.Language == language && osFlag.HasFlag(x.ValvarelOperatingSystem) && x.AgentType == agentType);

                if (installer2 is not null)
                {
                    var filePath2 = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer2.Id.ToString());
                    if (!System.IO.File.Exists(filePath2))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return NotFound();
                    }

                    var fileName2 = InstallerModelHelper.GetInstallerFileName(installer2, false, false, true);

                    var stream2 = new FileStream(filePath2, FileMode.Open, FileAccess.Read, FileShare.Read);

                    return File(stream2, "application/octet-stream", fileName2);
                }

                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            else
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // Only Windows requests reach this query. It also requires a non-empty Version, so it
            // matches only rows that GetExtendedProperties still lists.
            Models.Installer? installer = await _context.Installers.FirstOrDefaultAsync(x => x.Architecture == architecture
                                                        && x.Language == language
                                                        && osFlag.HasFlag(x.ValvarelOperatingSystem)
                                                        && x.AgentType == agentType
                                                        && !String.IsNullOrEmpty(x.Version));

            if (installer == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var filePath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer.Id.ToString());
            if (!System.IO.File.Exists(filePath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var fileName = InstallerModelHelper.GetInstallerFileName(installer, true, false, false);

            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Only the first value of the Range header is used. A standard value such as
            // "bytes=0-99" parses directly; otherwise "from,to" is accepted, so "0,99" becomes
            // bytes 0 to 99. A value with no comma throws IndexOutOfRangeException and a
            // non-number throws FormatException, and both give BadRequest. A range outside the
            // file raises InvalidByteRangeException, which also gives BadRequest.
            try
            {
                static bool Predicate(KeyValuePair<string, StringValues> x) => x.Key == HeaderNames.Range;
                var (key, headerValue) = Request.Headers.FirstOrDefault(Predicate);
                var range = key;
                var value = headerValue;
                if (range != null && value.Count > 0)
                {
                    foreach (var ranges in value)
                    {
                        if (!System.Net.Http.Headers.RangeHeaderValue.TryParse(ranges, out var rangeB))
                        {
                            var vals = ranges.Split(',');
                            var from = long.Parse(vals[0]);
                            var to = long.Parse(vals[1]);
                            rangeB = new System.Net.Http.Headers.RangeHeaderValue(from, to);
                        }
                        // A partial response returns here, before the audit entry is written, so
                        // only full downloads are logged as Information.
                        return File(await new ByteRangeStreamContent(stream!, rangeB, "application/octet-stream").ReadAsStreamAsync(), "application/octet-stream", fileName);
                    }
                }

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = PlatformHelper.GetOperatingSystemFromPlatformStr(installer.ValvarelOperatingSystem, installer.AgentType, installer.Architecture);
                await _context.CreateAuditLogAsync(auditLog, user);
                return File(stream, "application/octet-stream", fileName);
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

        /// <summary>
        /// Anonymous download of a generated deployment package. Route handling mirrors
        /// DownloadMsi, except that Linux and macOS requests for AgentType.Agent switch to English
        /// before the installer lookup. Windows requests are served from Deployment rows and the
        /// files named by their ids.
        /// </summary>
        [AllowAnonymous]
        [DisableRequestSizeLimit]
        [HttpGet("{architecture}/{language}/{osFlag}/{agentType}/downloadDeployment")]
        public async Task<IActionResult> DownloadDeployment(
            DeviceArchitecture architecture,
            Language language,
            ValvarelOperatingSystemFlag osFlag,
            AgentType agentType
        )
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Deploy,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows10)
                    || osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows11)
                    || osFlag.HasFlag(ValvarelOperatingSystemFlag.WindowsServer)
                    || osFlag.HasFlag(ValvarelOperatingSystemFlag.Arm64)
            )
            {
                osFlag = PlatformHelper.GetOperatingSystemFromPlatform(3);
            }
            else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Windows7))
            {
                osFlag = PlatformHelper.GetOperatingSystemFromPlatform(1);
            }
            else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.Linux))
            {
                osFlag = ValvarelOperatingSystemFlag.Linux;
                if (agentType == AgentType.Agent)
                {
                    language = Language.English;
                }
                Models.Installer? installer1 = await _context.Installers.FirstOrDefaultAsync(x => x.Architecture == architecture && x.Language == language && osFlag.HasFlag(x.ValvarelOperatingSystem) && x.AgentType == agentType);

                if (installer1 is not null)
                {
                    var filePath1 = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer1.Id.ToString());
                    if (!System.IO.File.Exists(filePath1))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return NotFound();
                    }

                    var fileName1 = InstallerModelHelper.GetInstallerFileName(installer1, false, true, false);

                    var stream1 = new FileStream(filePath1, FileMode.Open, FileAccess.Read, FileShare.Read);

                    return File(stream1, "application/octet-stream", fileName1);
                }

                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            else if (osFlag.HasFlag(ValvarelOperatingSystemFlag.MacOS))
            {
                osFlag = ValvarelOperatingSystemFlag.MacOS;
                if (agentType == AgentType.Agent)
                {
                    language = Language.English;
                }

                Models.Installer? installer2 = await _context.Installers.FirstOrDefaultAsync(x => x.Architecture == architecture && x.Language == language && osFlag.HasFlag(x.ValvarelOperatingSystem) && x.AgentType == agentType);

                if (installer2 is not null)
                {
                    var filePath2 = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), installer2.Id.ToString());
                    if (!System.IO.File.Exists(filePath2))
                    {
                        auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                        await _context.CreateAuditLogAsync(auditLog, user);
                        return NotFound();
                    }

                    var fileName2 = InstallerModelHelper.GetInstallerFileName(installer2, false, false, true);

                    var stream2 = new FileStream(filePath2, FileMode.Open, FileAccess.Read, FileShare.Read);

                    return File(stream2, "application/octet-stream", fileName2);
                }

                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }
            else
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // The groupId query value selects the deployment's group. A missing, malformed or
            // empty Guid becomes null, which matches deployments created without a group.
            Guid? groupId = null;
            string groupIdStr = Request.Query["groupId"].ToString();
            if (Guid.TryParse(groupIdStr, out var groupIdGuid) && groupIdGuid != Guid.Empty)
            {
                groupId = groupIdGuid;
            }

            var deployments = _context.Deployments.Where(x => x.Architecture == architecture
                                                        && x.Language == language
                                                        && osFlag.HasFlag(x.ValvarelOperatingSystem)
                                                        && x.AgentType == agentType
                                                        && x.GroupId == groupId);

            // deployments is an IQueryable and is never null here; Any() runs the existence query
            // against the database.
            if (deployments == null || !deployments.Any())
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var deployStartWith = "http://";

            if (CertificatesHelper.IsHttpsEnable())
            {
                deployStartWith = "https://";
            }

            var deployment = deployments.FirstOrDefault(x => x.Host.StartsWith(deployStartWith));

            if (deployment == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            // The package file is named by the deployment id in the offline installers folder; a
            // row whose file is missing also gives NotFound.
            var filePathOfDeploy = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), deployment.Id.ToString());
            if (!System.IO.File.Exists(filePathOfDeploy))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            var fileName = InstallerModelHelper.GetDeploymentFileName(deployment, true);

            var stream = new FileStream(filePathOfDeploy, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Range handling matches DownloadMsi: only the first Range value is used, "from,to" is
            // the fallback, parse or range errors give BadRequest, and partial responses write no
            // audit entry.
            try
            {
                static bool Predicate(KeyValuePair<string, StringValues> x) => x.Key == HeaderNames.Range;
                var (key, headerValue) = Request.Headers.FirstOrDefault(Predicate);
                var range = key;
                var value = headerValue;
                if (range != null && value.Count > 0)
                {
                    foreach (var ranges in value)
                    {
                        if (!System.Net.Http.Headers.RangeHeaderValue.TryParse(ranges, out var rangeB))
                        {
                            var vals = ranges.Split(',');
                            var from = long.Parse(vals[0]);
                            var to = long.Parse(vals[1]);
                            rangeB = new System.Net.Http.Headers.RangeHeaderValue(from, to);
                        }
                        return File(await new ByteRangeStreamContent(stream!, rangeB, "application/octet-stream").ReadAsStreamAsync(), "application/octet-stream", fileName);
                    }
                }

                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                auditLog.Details = PlatformHelper.GetOperatingSystemFromPlatformStr(deployment.ValvarelOperatingSystem, deployment.AgentType, deployment.Architecture);
                await _context.CreateAuditLogAsync(auditLog, user);
                return File(stream, "application/octet-stream", fileName);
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

        /// <summary>
        /// Returns an installer script built from a template in the offline installers folder.
        /// Ubuntu, OracleLinux and RedHatEnterprise use the .sh template, the Windows systems use
        /// the .bat template, and any other system gives BadRequest. Every ${Name} placeholder is
        /// replaced through ReplaceFieldValues.
        /// </summary>
        [HttpGet("{language}/{operatingSystem}/downloadInstallerScript")]
        public async Task<IActionResult> CreateScript(Language language, ValvarelOperatingSystem operatingSystem)
        {
            var auditLog = new AuditLog
            {
                AuditLogActionType = AuditLogActionType.Download,
                HostAddress = this.GetRemoteIpAddressInt(),
                AuditLogDomain = AuditLogDomain.Deploy,
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Deploy, auditLog);

            string groupId = Request.Query["groupId"].ToString();
            string host = Request.Query["host"].ToString();
            // groupId is blanked unless it is a non-empty Guid, which leaves the script's GroupId
            // placeholder empty. The permission check still receives groupIdGuid, which is
            // Guid.Empty in that case.
            bool isGuid = Guid.TryParse(groupId, out var groupIdGuid);
            if (!isGuid || groupIdGuid == Guid.Empty)
            {
                groupId = String.Empty;
            }

            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, new List<Guid> { groupIdGuid });

            var fileName = string.Empty;
            var newFileName = String.Empty;
            var fileType = string.Empty;
            
            if (operatingSystem == ValvarelOperatingSystem.Ubuntu ||
                operatingSystem == ValvarelOperatingSystem.OracleLinux || 
                operatingSystem == ValvarelOperatingSystem.RedHatEnterprise)
            {
                fileType = "sh";
                newFileName = $"LansaRa_Linux_Installer.{fileType}";
            }
            else if (operatingSystem == ValvarelOperatingSystem.Windows10 ||
                     operatingSystem == ValvarelOperatingSystem.Windows11 ||
                     operatingSystem == ValvarelOperatingSystem.WindowsServer ||
                     operatingSystem == ValvarelOperatingSystem.Windows)            
            {
                fileType = "bat";
                newFileName = $"LansaRa_Windows_Installer.{fileType}";
            }
            else
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            fileName = $"LansaRa_Installer.{fileType}";

            var filePath = Path.Combine(ValvarelWebHost.OfflineInstallersPath(), fileName);
            if (!System.IO.File.Exists(filePath))
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            using (StreamReader scriptStream = new StreamReader(filePath))
            {
                MemoryStream fileStream = new MemoryStream();
                string fileText = scriptStream.ReadToEnd();
                
                // Each ${Name} match passes its name to ReplaceFieldValues. For example,
                // "${GroupId}" becomes the validated group id, and "${URL}" becomes the host query
                // value, or the server's host-and-port when that value is empty. Unknown names
                // become empty strings.
                fileText = FieldPattern.Replace(fileText, m => ReplaceFieldValues(m.Groups[1].Value,
                    AgentType.EndpointSecurity,
                    groupId,
                    language,
                    host));

                // Shell scripts have CRLF line endings converted to LF; batch files keep the
                // template's line endings.
                if (fileType == "sh")
                    fileText = fileText.Replace("\r\n", "\n");

                var bytes = new UTF8Encoding(true).GetBytes(fileText);

                fileStream.Write(bytes, 0, bytes.Length);
                auditLog.AuditLogSeverity = AuditLogSeverity.Information;
                await _context.CreateAuditLogAsync(auditLog, user);
                // The MIME type is built from the file type, giving application/x-sh or
                // application/x-bat.
                return File(fileStream.ToArray(), $"application/x-{fileType}", newFileName);
            }
        }

        /// <summary>
        /// Maps one placeholder name to its text. Only Language.English selects the English
        /// messages; every other culture, including the default Turkish, gets the second message,
        /// and SuperUser is empty outside English. AgentType and Language are written as integers,
        /// and AppName as the lowercased name of the app type flag.
        /// </summary>
        private string ReplaceFieldValues(string? scriptText, AgentType agentType, string groupId, Language culture = Language.Turkish, string host = "")
        {
            var valueIsEn = culture == Language.English;
            switch (scriptText)
            {
                case "AgentType":
                    return ((int) agentType).ToString();
                case "AppName":
                    return agentType.GetAppTypeFlag().ToString().ToLowerInvariant();
                case "GroupId":
                    return groupId;
                case "SuperUser":

                    return valueIsEn
                        ? "Installation of LansaRa must be run as superuser/root"
                        : "";
                case "Language":
                    return ((int) culture).ToString();
                case "URL":
                    if (host.IsNullOrEmpty())
                    {
                        return ValvarelWebHost.GetHostAndPort() ?? "";
                    }
                    return host;
                case "Installing":
                    return valueIsEn
                        ? "Installing LansaRa Agent..."
                        : "LansaRa indiriliyor...";
                case "UnsupportedOS":
                    return valueIsEn
                        ? "Unsupported OS detected"
                        : "Desteklenmeyen işletim sistemi";
                case "Failed":
                    return valueIsEn
                        ? "Installation failed with error code:"
                        : "Yükleme bir hatayla sonuçlandı. Hata Kodu:";
            }

            return string.Empty;
        }

        /// <summary>
        /// Compiled once as a static field. The single named group "name" is also group number 1,
        /// which is why CreateScript reads Groups[1]. [^}]+ stops at the first closing brace, so
        /// "${A}${B}" gives two matches, while "${}" does not match and stays in the text.
        /// </summary>
        static readonly Regex FieldPattern = new Regex(@"\$\{(?<name>[^}]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Lists the mobile registration links the caller may see, with per-link visibility flags,
        /// and passes them to DataTableQuery.
        /// </summary>
        [HttpGet("getRegisterMobileLinks")]
        public async Task<IActionResult> GetRegisterMobileLinks()
        {
            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Deploy);

            IQueryable<MobileRegisterLink> mobileRegisterLinks = _context.MobileRegisterLinks.AsQueryable();

            var partnerPermittedGroupIds = new List<Guid>();
            // Any exception while reading the partner group ids ends the call with BadRequest
            // carrying the exception message.
            try
            {
                partnerPermittedGroupIds = (List<Guid>) await UserHelper.GetPartnerPermittedGroupsIds(_context, Request);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
            
            // Without partner groups, the list is limited to the user's PermittedGroups; a user
            // with no permitted groups gets no group filter, so every link is listed. With partner
            // groups, only links assigned to those groups remain.
            if (partnerPermittedGroupIds == null || !partnerPermittedGroupIds.Any())
            {
                var permittedGroups = _context.PermittedGroups
                    .Where(x => x.UserId == user.Id)
                    .Select(x => x.GroupId).ToList();

                if (permittedGroups.Any())
                {
                    mobileRegisterLinks = mobileRegisterLinks.Where(x => permittedGroups.Contains(x.AssignedGroupId));
                }
            }
            else
            {
                mobileRegisterLinks = mobileRegisterLinks.Where(x => partnerPermittedGroupIds.Contains(x.AssignedGroupId));
            }

            // ProjectTo keeps the query on the database side; it runs when the foreach below
            // enumerates it.
            var query = _mapper.ProjectTo<MobileRegisterLinkDto>(mobileRegisterLinks);


            var links = new List<MobileRegisterLinkDto>();

            foreach (var link in query)
            {
                // The default remote admin's user name is cleared on links for every viewer other
                // than that admin.
                if (link.UserName == GeneralVariables.DefaultRemoteAdmin && user.Name != GeneralVariables.DefaultRemoteAdmin)
                {
                    link.UserName = null;
                }

                // For the User role, VisibilityOfCreatedByUser is true only when the link's
                // creator is one of the user's PermittedUsers, and that list is queried again for
                // each link. For every other role, the creator is visible only when the role is
                // Partner.
                if (user.Role == UserRole.User)
                {
                    var createdUserIds = _context.PermittedUsers.Where(x => x.UserId == user.Id).Select(x => x.PermittedUserId).ToList();

                    link.VisibilityOfCreatedByUser = createdUserIds.Contains(link.CreatedByUserId);

                    links.Add(link);
                    continue;
                }
                else
                {
                    link.VisibilityOfCreatedByUser = user.Role == UserRole.Partner;
                    links.Add(link);
                }

               
            }

            // DataTableQuery.ExecuteAsync receives the filtered in-memory list with an identity
            // selector.
            var tableData = await DataTableQuery.ExecuteAsync(this, links, x => x);

            return Ok(tableData);
        }

        /// <summary>
        /// Updates Name, ExpirationTime and AssignedGroupId of an existing link, keeping its Link
        /// value. A missing link logs the DTO's Link as Details and returns BadRequest. A missing
        /// target group returns BadRequest("groupNotFound") before any field is changed.
        /// </summary>
        [HttpPut("{id}/updateMobileRegisterLink")]
        public async Task<IActionResult> PutMobileRegisterLink(Guid id, [FromBody] MobileRegisterLinkDto mobileRegisterLinkDto)
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType  = AuditLogActionType.MobileRegisterLinkModify,
                HostAddress        = this.GetRemoteIpAddressInt(),
                AuditLogDomain      = AuditLogDomain.Deploy
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined, auditLog);

            var mobileRegisterLink = await _context.MobileRegisterLinks.FirstOrDefaultAsync(x => x.Id == id);

            if (mobileRegisterLink == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                auditLog.Details = mobileRegisterLinkDto.Link;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest();
            }

            await _context.SaveChangesAsync();

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == mobileRegisterLinkDto.AssignedGroupId);

            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest("groupNotFound");
            }

            // Details is the target group's name, or empty when the name is null.
            auditLog.Details = group.Name ?? "";

            mobileRegisterLink.Name = mobileRegisterLinkDto.Name;
            mobileRegisterLink.ExpirationTime = mobileRegisterLinkDto.ExpirationTime;
            mobileRegisterLink.AssignedGroupId = mobileRegisterLinkDto.AssignedGroupId;

            await _context.SaveChangesAsync();

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);
            return Ok();
        }

        /// <summary>
        /// Creates a registration link for a group the user is permitted on. The base URL comes
        /// from the ProxyUrl setting, not AgentServiceProxyUrl: without it, the server's
        /// host-and-port plus "/mobileClient/"; otherwise the proxy host and port with the scheme
        /// chosen by the HTTPS setting.
        /// </summary>
        [HttpPost("newMobileRegisterLink")]
        public async Task<IActionResult> NewMobileRegisterLink([FromBody] MobileRegisterLinkDto mobileRegisterLinkDto)
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType  = AuditLogActionType.MobileRegisterLinkCreate,
                HostAddress        = this.GetRemoteIpAddressInt(),
                AuditLogDomain      = AuditLogDomain.Deploy
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            if (!ModelState.IsValid)
            {
                return await _inputControlHelper.HandleAsync(ModelState, auditLog, user);
            }

            UserHelper.CheckUserPermission(_context, user, PageId.Deploy, PageId.Undefined, auditLog);

            string url = "";

            var appsettings = AppSettingsHelper.GetAppSettingsObject();
            var proxyUrl = appsettings.Valvarel.ProxyUrl;
            if (string.IsNullOrEmpty(proxyUrl))
            {
                url = ValvarelWebHost.GetHostAndPort() + "/mobileClient/";
            }
            else
            {
                var protocol = "http";
                var hostAndPort = ValvarelWebHost.GetValvarelHost(proxyUrl) + ":" + ValvarelWebHost.GetValvarelPort(proxyUrl).ToString();
                if (CertificatesHelper.IsHttpsEnable())
                {
                    protocol = "https";
                }
                url = $"{protocol}://{hostAndPort}/mobileClient/";
            }

            var registerMobileLink = _mapper.Map<MobileRegisterLink>(mobileRegisterLinkDto);

            var group = await _context.Groups.FirstOrDefaultAsync(x => x.Id == mobileRegisterLinkDto.AssignedGroupId);

            if (group == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return BadRequest("groupNotFound");
            }

            // Group existence is checked first, and then the user's permission on that group,
            // before anything is added.
            await UserHelper.CheckUserPermittedGroupAsync(_context, user, auditLog, new List<Guid> { group.Id });

            // Any Link value sent in the DTO is replaced; the stored link is the base URL followed
            // by GenerateRandomString.Generate(6).
            registerMobileLink.Link = url + GenerateRandomString.Generate(6);

            await _context.MobileRegisterLinks.AddAsync(registerMobileLink);

            await _context.SaveChangesAsync();

            auditLog.Details = group.Name ?? "";

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

        /// <summary>
        /// Deletes a registration link by id, returning NotFound when no such link exists.
        /// </summary>
        [HttpDelete("{id}/mobileRegisterLink")]
        public async Task<IActionResult> DeleteMobileRegisterLink(Guid id)
        {
            AuditLog auditLog = new AuditLog()
            {
                AuditLogActionType  = AuditLogActionType.MobileRegisterLinkDelete,
                HostAddress        = this.GetRemoteIpAddressInt(),
                AuditLogDomain      = AuditLogDomain.Deploy
            };

            var user = await this.FindAuthenticatedUserAsync(_context);

            UserHelper.CheckUserPermission(_context, user, PageId.Undefined, PageId.Deploy, auditLog);

            // AssignedGroup is loaded with the link because its name is read for the audit Details
            // after the row is removed and saved; the tracked object still holds the loaded
            // values.
            var mobileRegisterLink = await _context.MobileRegisterLinks.Include(x=>x.AssignedGroup).FirstOrDefaultAsync(x => x.Id == id);

            if (mobileRegisterLink == null)
            {
                auditLog.AuditLogSeverity = AuditLogSeverity.Error;
                await _context.CreateAuditLogAsync(auditLog, user);
                return NotFound();
            }

            _context.MobileRegisterLinks.Remove(mobileRegisterLink);
            await _context.SaveChangesAsync();

            auditLog.Details = mobileRegisterLink.AssignedGroup.Name ?? "";

            auditLog.AuditLogSeverity = AuditLogSeverity.Information;
            await _context.CreateAuditLogAsync(auditLog, user);

            return Ok();
        }

    }
}
