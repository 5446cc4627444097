/*
 * Pushes agent installers to remote machines and prepares the installer files that the pushes
 * copy. BeginInstallation and BeginInstallationWithIp start a helper executable to learn each
 * target's architecture and Windows folder, map that folder as drive X:, copy an MSI, a config
 * file and a batch file into it, then start the helper again to run the batch on the target.
 * BeginInstallationOverDistPoint instead posts the devices, grouped by distribution point, to each
 * point's HTTP endpoint. DownloadInstallerAndCreateDeployment fills the offline installers folder
 * with a file named by installer Id, which the pushes and CreateInstallerPackage copy from. Init
 * must run first, since every method reads the static connection string, and downloads also need
 * the hub.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Models.Helpers;
using Valvarel.RemoteAdministrator.Hubs;
using weltaRel.ExceptionHandler;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using File = System.IO.File;
using ExceptionLanguage = weltaRel.ExceptionHandler.Models.Language;
namespace Valvarel.RemoteAdministrator.Installer
{
    /// <summary>
    /// Nearly all members are static and share the fields below, so every caller sees the values
    /// from the latest Init call. CreateInstallerPackage, FindInstaller and the download methods
    /// are instance methods, but they also read only the static fields.
    /// </summary>
    public class LansaRaInstaller
    {
        /// <summary>
        /// Each method builds its own short-lived DbContext from this value. The outer download
        /// overload returns at once while it is null or empty.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Reassigned from OfflineInstallersPath at the start of BeginInstallation and
        /// BeginInstallationWithIp. It holds the installer files named by Id, plus the batch and
        /// config files that are rewritten at fixed names on every push.
        /// </summary>
        private static string _storageDirectory;
        /// <summary>
        /// SignalR hub used to broadcast download progress and completion to all connected clients.
        /// The inner download method does nothing while this is null.
        /// </summary>
        private static IHubContext<UpdatesHub> _hub;
        /// <summary>
        /// Both values are replaced for all later callers, so Init is expected before any
        /// installation or download starts.
        /// </summary>
        public static void Init(string connectionString, IHubContext<UpdatesHub> hub)
        {
            _connectionString = connectionString;
            _hub = hub;
        }

        /// <summary>
        /// Reads the helper's standard output to the end, one "Key|Value" line at a time, and fills
        /// a TemporaryDeviceInfo. For example, "Architecture|Amd64" sets Architecture and
        /// "WindowsDirectory|C:\Windows" sets WindowsDirectory. Lines that do not split into
        /// exactly two parts are ignored, as are unknown keys. The method does not wait for the
        /// process to exit; the caller does that after the stream ends.
        /// </summary>
        public static TemporaryDeviceInfo GetInfo(Process process, string deviceName, string culture)
        {
            var tempDeviceInfo = new TemporaryDeviceInfo();
            try
            {
                // The process is stored on the result so the caller can call WaitForExit on the
                // same instance.
                tempDeviceInfo.TempProcess = process;

                // EndOfStream becomes true only once the child closes its output, so this loop
                // runs for the helper's whole lifetime.
                while (!tempDeviceInfo.TempProcess.StandardOutput.EndOfStream)
                {
                    var line = tempDeviceInfo.TempProcess.StandardOutput.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // A value that itself contains '|' yields three or more parts, so that
                        // line is dropped.
                        var parts = line.Split("|");
                        if (parts.Length == 2)
                        {
                            var key = parts[0];
                            var value = parts[1];
                            switch (key)
                            {
                                case nameof(tempDeviceInfo.Architecture):
                                    // Enum.Parse throws for a name that DeviceArchitecture does
                                    // not define. The catch below then turns the whole result into
                                    // a failure.
                                    tempDeviceInfo.Architecture = Enum.Parse<DeviceArchitecture>(value);
                                    break;
                                case nameof(tempDeviceInfo.SystemDrive):
                                    tempDeviceInfo.SystemDrive = value;
                                    break;
                                case nameof(tempDeviceInfo.SystemDirectory):
                                    tempDeviceInfo.SystemDirectory = value;
                                    break;
                                case nameof(tempDeviceInfo.WindowsDirectory):
                                    tempDeviceInfo.WindowsDirectory = value;
                                    break;
                                case nameof(tempDeviceInfo.Exception):
                                    // Several Exception lines accumulate, each prefixed with the
                                    // device name and ending in a newline. The task object is
                                    // created only for the first one, and later lines just set
                                    // Failed again.
                                    tempDeviceInfo.Exception += deviceName + ": " + value + "\n";
                                    tempDeviceInfo.ServerTaskTemp ??= new ServerTask
                                    {
                                        Name = "Remote Installation",
                                        Status = ServerTaskStatus.Failed,
                                        Type = ServerTaskType.Common,
                                    };
                                    tempDeviceInfo.ServerTaskTemp.Status = ServerTaskStatus.Failed;
                                    tempDeviceInfo.IsFailed = true;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A thrown exception replaces any Exception text gathered so far with the
                // localized exception message.
                tempDeviceInfo.IsFailed = true;
                tempDeviceInfo.Exception = ExceptionHandler.GetExceptionMessage(exception, culture.GetLanguageEnum()); 
            }
            return tempDeviceInfo;
        }

        /// <summary>
        /// Installs on each device in turn inside one DbContext and records the outcome on one
        /// ServerTask. A failure for one device adds a message and continues with the next device.
        /// Only an exception reaching the outer catch stops the loop. The changes are saved once
        /// before the loop and once at the end, together with a single summary entry.
        /// </summary>
        public static void BeginInstallation(List<LansaRaInstallerDto> lansaraInstallerDtos, Guid serverTaskId, string culture)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            // Any culture other than exactly "en", including null, selects the Turkish messages.
            var isTurkish = !string.Equals(culture, "en");

            using (var dbContext = new ValvarelDbContext(optionsBuilder.Options))
            {
                _storageDirectory = ValvarelWebHost.OfflineInstallersPath();
                // The task is reused when the caller already stored it under this id; otherwise a
                // new one is created and added.
                var serverTask = dbContext.ServerTasks.FirstOrDefault(x => x.Id == serverTaskId);
                if(serverTask is null)
                {
                    serverTask = ServerTaskHelper.CreateServerTask("Remote Installation",
                        ServerTaskStatus.Started, ServerTaskType.Common);
                    dbContext.ServerTasks.Add(serverTask);
                }
                // The task is saved as Started before any work starts. At the end, Started is read as
                // "nothing set it to Failed" and becomes Finished.
                serverTask.Status = ServerTaskStatus.Started;
                dbContext.SaveChanges();

                // exceptions collects failure messages, and warnings collects the per-device
                // success lines. Both are merged into the summary entry at the end.
                var exceptions = new List<string>();
                var warnings = new List<string>();

                try
                {
                    foreach (var lansaraInstallerDto in lansaraInstallerDtos)
                    {
                        // Only the distinction between Linux and everything else is used below,
                        // when the OS flag for the installer lookup is chosen.
                        var valvarelOperatingSystem = PlatformInfo.GetOperatingSystem(lansaraInstallerDto.Device.PlatformType, lansaraInstallerDto.Device.PlatformVersion);

                        // A device without a group gives an empty distinguished name, so the
                        // domain name is derived from an empty string.
                        var groupDistinguishedName = lansaraInstallerDto.Device.Group?.DistinguishedName ?? string.Empty;
                        var domainName = groupDistinguishedName.GetDomainNameFromDistinGuishedName();

                        // Each value goes through QuoteArgument, so spaces, quotes and backslashes
                        // in a device name, user name or decrypted password reach the helper as
                        // one argument each. "--type Computer" asks the helper for the device
                        // report that GetInfo parses.
                        var arguments =
                                $"--computerName {QuoteArgument(lansaraInstallerDto.Device.Name)} --domainName {QuoteArgument(domainName)} " +
                                $"--userName {QuoteArgument(lansaraInstallerDto.ValvarelServer.UserName)} --password " +
                                $"{QuoteArgument(StringEncryptor.Decrypt(lansaraInstallerDto.ValvarelServer.Password, ValvarelWebHost.PassKey()))} --type Computer";
                        var processStartInfo = new ProcessStartInfo
                        {
                            FileName = $"{Path.Combine(ValvarelWebHost.WorkingDirectory(), "RemoteInstallation.exe")}",
                            UseShellExecute = false,
                            Arguments = arguments,
                            RedirectStandardOutput = true
                        };
                        // The keys are copied into a list first because removing entries while
                        // enumerating the live collection would throw. Removing every DOTNET_
                        // variable keeps the helper from inheriting the server's .NET host
                        // settings.
                        var envVariableKeys = processStartInfo.EnvironmentVariables.Keys.Cast<string>().ToList();
                        foreach (var variableKey in envVariableKeys)
                        {
                            if (variableKey.StartsWith("DOTNET_"))
                            {
                                processStartInfo.EnvironmentVariables.Remove(variableKey);
                            }
                        }

                        var process = Process.Start(processStartInfo);

                        // GetInfo returns only after the helper has closed its output, so the
                        // WaitForExit that follows does not race with the reading.
                        var tempDeviceInfo = GetInfo(process, lansaraInstallerDto.Device.Name, culture);
                        tempDeviceInfo.TempProcess.WaitForExit();

                        if (tempDeviceInfo.IsFailed)
                        {
                            // The error JSON is rewritten from the whole list each time, so it
                            // always holds every failure recorded so far in this run.
                            exceptions.Add(tempDeviceInfo.Exception);
                            serverTask.ErrorMessage = JsonConvert.SerializeObject(exceptions);
                            serverTask.Status = ServerTaskStatus.Failed;
                            continue;
                        }

                        // Any non-Linux-server system maps to Windows10. HasFlag then matches
                        // every installer whose flags include that bit, for example a combined
                        // Windows10|Windows81|Windows7 entry.
                        var valvarelOperatingSystemFlag = valvarelOperatingSystem == ValvarelOperatingSystem.Linux
                            ? ValvarelOperatingSystemFlag.Linux
                            : ValvarelOperatingSystemFlag.Windows10;

                        var savedInstaller = dbContext.Installers.FirstOrDefault(x => x.AgentType == lansaraInstallerDto.AgentType
                                                   && x.ValvarelOperatingSystem.HasFlag(valvarelOperatingSystemFlag) &&
                                                   x.Architecture == tempDeviceInfo.Architecture
                                                   && x.Language == lansaraInstallerDto.Language
                            );
                        // The file name is computed only for a found installer. For a missing one,
                        // the "not found" message below ends with an empty name.
                        var installerFileName = savedInstaller != null ? InstallerModelHelper.GetInstallerFileName(savedInstaller, false) : string.Empty;
                        // An empty or null Version also counts as not found.
                        // DownloadInstallerAndCreateDeployment clears Version when a download
                        // starts and sets it only after the package is extracted, so installers
                        // still downloading are skipped here.
                        if (savedInstaller is null || string.IsNullOrEmpty(savedInstaller.Version))
                        {
                            var message = isTurkish ? "Yükleyici bulunamadı" : "Installer not found";
                            exceptions.Add($"{lansaraInstallerDto.Device.Name}: {message} {installerFileName}");
                            continue;
                        }

                        // Each device gets its own GUID subfolder for its MSI copy. The folder is
                        // deleted at the end of the iteration, while the batch and config files
                        // stay at their fixed paths.
                        var tempFolderGuid = Guid.NewGuid().ToString();
                        var storagePath = Path.Combine(_storageDirectory, tempFolderGuid);
                        // The trailing separator is added only when missing, so the later
                        // Path.Combine calls and the folder checks all see the same form.
                        if (!storagePath.EndsWith(Path.DirectorySeparatorChar))
                        {
                            storagePath += Path.DirectorySeparatorChar;
                        }
                        if (!Directory.Exists(storagePath))
                        {
                            Directory.CreateDirectory(storagePath);
                        }

                        // Turns the reported Windows folder into an administrative share path. For
                        // example, "C:\Windows" becomes "C$\Windows", which is later used as
                        // \\device\C$\Windows.
                        var installDrive = tempDeviceInfo.WindowsDirectory.Replace(":", "$");
                        var msiPackageName = $"{installerFileName}.msi";
                        var msiPackageStoragePath = Path.Combine(storagePath, msiPackageName);
                        // The source file has no extension and is named only by the installer Id,
                        // as written by the download method. It is copied under the readable MSI
                        // name that config.cfg refers to.
                        File.Copy(Path.Combine(_storageDirectory, "" + savedInstaller.Id), msiPackageStoragePath, true);
                        var batFileName = "LansaRaInstallerProcess.bat";
                        var batFilePath = Path.Combine(_storageDirectory, batFileName);
                        // Only X86 selects the 32-bit push executable; every other architecture
                        // gets the 64-bit one.
                        var exeFileName = tempDeviceInfo.Architecture == DeviceArchitecture.X86
                            ? "LansaRaPushInstaller_x86.exe"
                            : "LansaRaPushInstaller_x64.exe";
                        // This batch file runs on the remote machine from %WINDIR%\Temp\valvarel.
                        // It lives at a fixed path in the shared storage folder, so concurrent
                        // pushes overwrite each other's copy.
                        using (var fs = new FileStream(batFilePath, FileMode.Create, FileAccess.Write))
                        {
                            using (var sw = new StreamWriter(fs))
                            {
                                // The steps run in order on the target: change into the copied
                                // folder, run the push executable, wait ten seconds, remove any
                                // earlier service registration, register the service again, and
                                // start it. Uninstalling first lets a repeated push re-register
                                // the service.
                                sw.WriteLine($"cd \"{tempDeviceInfo.WindowsDirectory}\\Temp\\valvarel\"");
                                sw.WriteLine(exeFileName);
                                sw.WriteLine("TIMEOUT 10");
                                sw.WriteLine("Valvarel.Push.Installer.Service.exe --uninstall");
                                sw.WriteLine("Valvarel.Push.Installer.Service.exe --install");
                                sw.WriteLine("sc start ValvarelPushInstallerService");
                            }
                        }

                        var secretKey = ValvarelWebHost.GetSecretKey();
                        var configFileName = "config.cfg";
                        var configStoragePath = Path.Combine(_storageDirectory, configFileName);

                        // The config is written as key=value lines: the agent service host and
                        // port, the secret key, this task id and the MSI file name. Like the batch
                        // file, it sits at a fixed path in the shared storage folder.
                        using (var fs = new FileStream(configStoragePath, FileMode.Create, FileAccess.Write))
                        {
                            using (var sw = new StreamWriter(fs))
                            {
                                sw.WriteLine("RemoteHostAddresses=" + ValvarelWebHost.GetAgentServiceHostAndPort());
                                sw.WriteLine("RemoteSecretKey=" + secretKey);
                                sw.WriteLine("ServerTaskId=" + serverTaskId);
                                sw.WriteLine("FileName=" + msiPackageName);
                            }
                        }

                        // This one-line batch drops any existing X: mapping, so the following net
                        // use can claim the letter. File.Create with an immediate Dispose empties
                        // the file, so the appending writer leaves only the new line.
                        var batFilePath1 = Path.Combine(_storageDirectory, "msi_install_1.bat");
                        File.Create(batFilePath1).Dispose();
                        using (var sw = new StreamWriter(batFilePath1, true))
                        {
                            sw.WriteLine($"net use X: /delete");
                        }
                        processStartInfo = new ProcessStartInfo
                        {
                            FileName = $"cmd.exe",
                            Arguments = $"/c \"{batFilePath1}\"",
                            UseShellExecute = false
                        };
                        // The caller waits for cmd to finish, so the old mapping is gone before
                        // the new one is made. A null process skips the wait.
                        process = Process.Start(processStartInfo);
                        process?.WaitForExit();

                        // ArgumentList quotes each item separately, so no manual quoting is needed
                        // here. The password is the last positional argument of net use, and a
                        // null decryption result becomes an empty string.
                        processStartInfo = new ProcessStartInfo
                        {
                            FileName = "net.exe",
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                        };
                        processStartInfo.ArgumentList.Add("use");
                        processStartInfo.ArgumentList.Add("X:");
                        // Maps, for example, \\PC01\C$\Windows to X:, so the X: paths in the copy
                        // batch point into the target's Windows folder.
                        processStartInfo.ArgumentList.Add($"\\\\{lansaraInstallerDto.Device.Name}\\{installDrive}");
                        processStartInfo.ArgumentList.Add($"/USER:{lansaraInstallerDto.ValvarelServer.UserName}");
                        processStartInfo.ArgumentList.Add(StringEncryptor.Decrypt(lansaraInstallerDto.ValvarelServer.Password, ValvarelWebHost.PassKey()) ?? string.Empty);
                        envVariableKeys = processStartInfo.EnvironmentVariables.Keys.Cast<string>().ToList();
                        foreach (var variableKey in envVariableKeys)
                        {
                            if (variableKey.StartsWith("DOTNET_"))
                            {
                                processStartInfo.EnvironmentVariables.Remove(variableKey);
                            }
                        }
                        process = Process.Start(processStartInfo);
                        var connectionFailed = false;
                        // Only standard output is redirected here. A line starting with "System
                        // error" marks the mapping as failed, and reading stops at the first such
                        // line before the process is awaited.
                        while (!process.StandardOutput.EndOfStream)
                        {
                            var line = process.StandardOutput.ReadLine();
                            if (!string.IsNullOrEmpty(line) && line.StartsWith("System error"))
                            {
                                exceptions.Add($"{lansaraInstallerDto.Device.Name}: {line}");
                                serverTask.ErrorMessage = JsonConvert.SerializeObject(exceptions);
                                serverTask.Status = ServerTaskStatus.Failed;
                                connectionFailed = true;
                                break;
                            }
                        }

                        process.WaitForExit();

                        // The copy step assumes X: is now the remote Windows folder.
                        // "X:\Temp\valvarel" therefore resolves to %WINDIR%\Temp\valvarel on the
                        // target, the same folder the batch file changes into.
                        if (!connectionFailed)
                        {
                            // The second batch creates the target folder when needed, then copies
                            // the config, the MSI, the install batch and the push executable there
                            // with /y overwrite. It is rebuilt from an empty file on every push,
                            // like the first batch.
                            batFilePath1 = Path.Combine(_storageDirectory, "msi_install_3.bat");
                            File.Create(batFilePath1).Dispose();
                            using (var sw = new StreamWriter(batFilePath1, true))
                            {
                                sw.WriteLine($"IF NOT EXIST \"X:\\Temp\\valvarel\" MKDIR \"X:\\Temp\\valvarel\"");
                                sw.WriteLine($"copy /y \"{configStoragePath}\" X:\\Temp\\valvarel");
                                // The config is copied a second time to X:\System32, which is
                                // %WINDIR%\System32 on the target.
                                sw.WriteLine($"copy /y \"{configStoragePath}\" X:\\System32");
                                sw.WriteLine($"copy /y \"{msiPackageStoragePath}\" X:\\Temp\\valvarel");
                                sw.WriteLine($"copy /y \"{batFilePath}\" X:\\Temp\\valvarel");
                                sw.WriteLine($"copy /y \"{ValvarelWebHost.WorkingDirectory()}\\{exeFileName}\" X:\\Temp\\valvarel");
                            }
                            processStartInfo = new ProcessStartInfo
                            {
                                FileName = $"cmd.exe",
                                Arguments = $"/c \"{batFilePath1}\"",
                                UseShellExecute = false
                            };
                            process = Process.Start(processStartInfo);
                            process?.WaitForExit();

                            // The second helper call uses "--type Install" and passes the batch
                            // file's path as the target itself sees it. For example,
                            // C:\Windows\Temp\valvarel plus the batch name, rather than the X:
                            // path.
                            arguments =
                                $"--computerName {QuoteArgument(lansaraInstallerDto.Device.Name)} --domainName {QuoteArgument(domainName)} " +
                                $"--userName {QuoteArgument(lansaraInstallerDto.ValvarelServer.UserName)} --password " +
                                $"{QuoteArgument(StringEncryptor.Decrypt(lansaraInstallerDto.ValvarelServer.Password, ValvarelWebHost.PassKey()))} " +
                                $"--type Install --path {QuoteArgument(tempDeviceInfo.WindowsDirectory + "\\Temp\\valvarel\\" + batFileName)}";
                            processStartInfo = new ProcessStartInfo
                            {
                                FileName = $"{Path.Combine(ValvarelWebHost.WorkingDirectory(), "RemoteInstallation.exe")}",
                                UseShellExecute = false,
                                Arguments = arguments,
                                RedirectStandardOutput = true
                            };
                            envVariableKeys = processStartInfo.EnvironmentVariables.Keys.Cast<string>().ToList();
                            foreach (var variableKey in envVariableKeys)
                            {
                                if (variableKey.StartsWith("DOTNET_"))
                                {
                                    processStartInfo.EnvironmentVariables.Remove(variableKey);
                                }
                            }
                            process = Process.Start(processStartInfo);
                            // The output is read to the end before WaitForExit, as in the first
                            // call, so a full output pipe cannot block the child.
                            while (!process.StandardOutput.EndOfStream)
                            {
                                var line = process.StandardOutput.ReadLine();
                                if (!string.IsNullOrEmpty(line))
                                {
                                    var parts = line.Split("|");
                                    if (parts.Length == 2)
                                    {
                                        var key = parts[0];
                                        var value = parts[1];
                                        // Only Exception lines matter on this pass. Each one is
                                        // recorded and marks the task Failed, and reading
                                        // continues to the end of the stream.
                                        if (key == nameof(tempDeviceInfo.Exception))
                                        {
                                            exceptions.Add($"{lansaraInstallerDto.Device.Name}: {value}"); 
                                            serverTask.ErrorMessage = JsonConvert.SerializeObject(exceptions);
                                            serverTask.Status = ServerTaskStatus.Failed;
                                        }
                                    }
                                }
                            }
                            process.WaitForExit();
                        }

                        // The success line depends only on whether culture is exactly "en". It is
                        // added for every device whose iteration reaches this point.
                        var successMessage = culture == "en" ? "Installation Success" : "Kurulum Başarılı";
                        warnings.Add($"{lansaraInstallerDto.Device.Name}: {successMessage}");
                        // Deletes the per-device folder and the MSI copy inside it. The iteration
                        // skips this when it stops early with continue or an exception.
                        Directory.Delete(storagePath, true);
                    }
                }
                catch (Exception e)
                {
                    // An exception here ends the loop, so the remaining devices are not attempted.
                    // A null localized message is stored as an empty string.
                    exceptions.Add(e.GetExceptionMessage(culture.GetLanguageEnum()) ?? "");
                    serverTask.ErrorMessage = JsonConvert.SerializeObject(exceptions);
                    serverTask.Status = ServerTaskStatus.Failed;
                }

                // Started means no step recorded a failure, so the task becomes Finished.
                serverTask.Status = serverTask.Status == ServerTaskStatus.Started 
                    ? ServerTaskStatus.Finished : serverTask.Status;

                // One summary entry is written per run. With any success line, the task is forced
                // to Finished, SuccessMessage holds the failures followed by the successes,
                // ErrorMessage is cleared, and the entry uses the success key. With failures only,
                // the status stays as set and the entry uses the exception key. For example, ["A:
                // Installer not found x"] and ["B: Installation Success"] produce Finished with
                // both lines.
                if (exceptions.Any() || warnings.Any())
                {
                    var messages = exceptions;
                    var key = JsonMessageKeys.ServerTaskEntryException;
                    if (warnings.Count() > 0)
                    {
                        serverTask.Status = ServerTaskStatus.Finished;
                        messages = exceptions.Concat(warnings).ToList();
                        serverTask.SuccessMessage = JsonConvert.SerializeObject(messages);
                        serverTask.ErrorMessage = "";
                        key = JsonMessageKeys.ServerTaskEntrySucceed;
                    }
                    var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry(key, JsonConvert.SerializeObject(messages), ServerTaskEntryType.JSON, serverTaskId, serverTask.CreatedByUserId);
                    dbContext.ServerTaskEntries.Add(serverTaskEntry);
                }

                // A single save writes the final status, the messages and the new entry.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Groups the devices by distribution point address. It creates and saves one Started task
        /// per group, owned by userId, then posts the group to that address. On success this method
        /// leaves the task in Started. On any error it marks the task Failed, adds an exception
        /// entry and saves.
        /// </summary>
        public static async Task BeginInstallationOverDistPoint(List<LansaRaInstallerDto> lansaraInstallerDtos, Guid userId, string culture)
        {
            var isTurkish = !string.Equals(culture, "en");

            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            using (var dbContext = new ValvarelDbContext(optionsBuilder.Options))
            {
                // Devices with the same address share one request and one task. A null address
                // forms its own group, and its relative URL makes the Uri constructor throw inside
                // the try below.
                var distPoints = lansaraInstallerDtos.GroupBy(x => x.DistPointAddress);
                foreach (var groupedInstaller in distPoints)
                {
                    var exceptions = new List<string>();

                    var serverTask = ServerTaskHelper.CreateServerTask("Remote Installation", ServerTaskStatus.Started, ServerTaskType.Common);
                    serverTask.CreatedByUserId = userId;
                    dbContext.ServerTasks.Add(serverTask);
                    serverTask.Status = ServerTaskStatus.Started;
                    await dbContext.SaveChangesAsync();

                    // A new HttpClient is created and disposed for each group.
                    using (var httpClient = new HttpClient())
                    {
                        try
                        {
                            var beginInstallationDto = new BeginInstallationDto
                            {
                                LansaRaInstallerDtos = groupedInstaller.Select((x) => new DistInstallerDto(x)).ToList(),
                                Culture = culture,
                                ServerTaskId = serverTask.Id,
                                AgentServiceAddress = ValvarelWebHost.GetAgentServiceHostAndPort()
                            };
                            // The endpoint path is appended to the address as given, so an address
                            // ending in '/' produces a double slash.
                            var url = groupedInstaller.Key + "/api/Devices/installSoftware";
                            var requestUri = new Uri(url);
                            var requestMessage = new HttpRequestMessage()
                            {
                                RequestUri = requestUri,
                                Method = HttpMethod.Post,
                                Content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(beginInstallationDto))),
                            };
                            requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                            // .Result blocks the calling thread until the response arrives.
                            var response = httpClient.SendAsync(requestMessage).Result;
                            // Any non-success status code throws HttpRequestException and is
                            // handled by the catch below.
                            response.EnsureSuccessStatusCode();
                            var res = response.Content.ReadAsStringAsync().Result;
                        }
                        catch (Exception e)
                        {
                            // The failure is saved immediately, so one group's error is already
                            // stored before the next group is posted.
                            serverTask.Status = ServerTaskStatus.Failed;

                            exceptions.Add(e.GetExceptionMessage(culture.GetLanguageEnum())??"");
                            serverTask.ErrorMessage = JsonConvert.SerializeObject(exceptions);

                            var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry(JsonMessageKeys.ServerTaskEntryException, serverTask.ErrorMessage, ServerTaskEntryType.JSON, serverTask.Id, serverTask.CreatedByUserId);
                            dbContext.ServerTaskEntries.Add(serverTaskEntry);

                            await dbContext.SaveChangesAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Installs on a single machine addressed by IP, with credentials taken in plain form from
        /// the property. It starts the helper without waiting, sleeps one minute, and reads the
        /// helper's report stored under the task id. It then pushes like BeginInstallation, but
        /// with per-call batch names and newline-separated messages stored as Html entries.
        /// </summary>
        public static void BeginInstallationWithIp(IpInstallationProperty ipInstallationProperty)
        {
            try
            {
                var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
                optionsBuilder.UseCustomContextOptionBuilder(_connectionString);

                using (var dbContext = new ValvarelDbContext(optionsBuilder.Options))
                {
                    _storageDirectory = ValvarelWebHost.OfflineInstallersPath();
                    // Here the language comes from the property's Language enum, not from a
                    // culture string.
                    var isTurkish = ipInstallationProperty.Language == Language.Turkish;
                    var message = string.Empty;
                    // The task is reused when one already exists under the property's task id;
                    // otherwise a new one is created.
                    var savedServerTask = dbContext.ServerTasks.FirstOrDefault(x => x.Id == ipInstallationProperty.TaskIdOfProperty);
                    if (savedServerTask is null)
                    {
                        savedServerTask = ServerTaskHelper.CreateServerTask("Remote Installation", ServerTaskStatus.Started, ServerTaskType.Common, null);
                        dbContext.ServerTasks.Add(savedServerTask);
                    }

                    savedServerTask.Status = ServerTaskStatus.Started;
                    dbContext.SaveChanges();

                    var errorMessage = string.Empty;
                    var warnMessage = string.Empty;

                    try
                    {
                        // Unlike the domain path, this call also passes the server host and port
                        // and the task id. There is no domain argument.
                        var arguments = $" --computerName {QuoteArgument(ipInstallationProperty.RemoteIpAddress)}" +
                            $" --userName {QuoteArgument(ipInstallationProperty.UserName)}" +
                            $" --password {QuoteArgument(ipInstallationProperty.Password)}" +
                            $" --remoteAdminUrl {ValvarelWebHost.GetHostAndPort()}" +
                            $" --serverTaskId {ipInstallationProperty.TaskIdOfProperty}" +
                            $" --type Computer";

                        // The helper is started under the current user and not awaited, so its
                        // result is only read back after the fixed wait below.
                        Win32.StartProcessAsCurrentUser(
                                $"{ValvarelWebHost.WorkingDirectory()}\\RemoteInstallation.exe", arguments);

                        // Blocks the calling thread for sixty seconds. A report that arrives after
                        // this point is not seen, and the attempt is recorded as a connection
                        // error.
                        Thread.Sleep(TimeSpan.FromMinutes(1));
                        var remoteComputerInfo = RemoteInstallerWithIp.GetAComputer(ipInstallationProperty.TaskIdOfProperty);
                        // A missing report and a report without computer data are treated the same
                        // way.
                        var computerInfo = remoteComputerInfo?.computer;
                        if (remoteComputerInfo is null || computerInfo is null)
                        {
                            message = isTurkish ? "Bağlantı hatası. Lütfen cihazın izinlere sahip olup olmadığını kontrol edin." : "Connection error. Please check if the device have the permissions.";
                            errorMessage += ipInstallationProperty.RemoteIpAddress + ": " + message;
                            savedServerTask.ErrorMessage = errorMessage;
                            savedServerTask.Status = ServerTaskStatus.Failed;
                        }
                        else
                        {
                            var valvarelOperatingSystemFlag = ipInstallationProperty.OperatingSystem.GetValvarelOperatingSystemFlag();
                            // Any architecture flag other than X86 maps to Amd64, both for the
                            // installer lookup and for the executable choice.
                            var architecture = ipInstallationProperty.Architecture == ArchitectureFlag.X86 ? DeviceArchitecture.X86 : DeviceArchitecture.Amd64;
                            var savedInstaller = dbContext.Installers.FirstOrDefault(x => x.AgentType == ipInstallationProperty.Edition
                                                      && x.ValvarelOperatingSystem.HasFlag(valvarelOperatingSystemFlag)
                                                      && x.Architecture == architecture
                                                      && x.Language == ipInstallationProperty.Language
                               );
                            var installerFileName = savedInstaller != null ? InstallerModelHelper.GetInstallerFileName(savedInstaller, false) : string.Empty;

                            if (savedInstaller is null || string.IsNullOrEmpty(savedInstaller.Version))
                            {
                                message = isTurkish ? "Yükleyici bulunamadı" : "Installer not found";
                                errorMessage += $"{ipInstallationProperty.RemoteIpAddress}: {message} {installerFileName}\n";
                                savedServerTask.ErrorMessage = errorMessage;
                                savedServerTask.Status = ServerTaskStatus.Failed;
                            }
                            else
                            {
                                var tempFolderGuid = Guid.NewGuid().ToString();
                                var storagePath = Path.Combine(_storageDirectory, tempFolderGuid);
                                if (!storagePath.EndsWith(Path.DirectorySeparatorChar))
                                {
                                    storagePath += Path.DirectorySeparatorChar;
                                }
                                if (!Directory.Exists(storagePath))
                                {
                                    Directory.CreateDirectory(storagePath);
                                }

                                var msiFileName = $"{installerFileName}.msi";
                                // Same share derivation as in BeginInstallation, for example
                                // "C:\Windows" to "C$\Windows", but taken from the helper's
                                // report.
                                var installDrive = computerInfo.WindowsDirectory.Replace(":", "$");

                                var msiFilePath = Path.Combine(storagePath, msiFileName);
                                File.Copy(Path.Combine(_storageDirectory, "" + savedInstaller.Id), msiFilePath, true);

                                var batFileName = "LansaRaInstallerProcess.bat";
                                var batFilePath = Path.Combine(_storageDirectory, batFileName);
                                var exeFileName = architecture == DeviceArchitecture.X86
                                    ? "LansaRaPushInstaller_x86.exe"
                                    : "LansaRaPushInstaller_x64.exe";

                                using (FileStream fs = new FileStream(batFilePath, FileMode.Create, FileAccess.Write))
                                {
                                    using (StreamWriter sw = new StreamWriter(fs))
                                    {
                                        sw.WriteLine($"cd \"{computerInfo.WindowsDirectory}\\Temp\\valvarel\"");
                                        sw.WriteLine(exeFileName);
                                        sw.WriteLine("TIMEOUT 10");
                                        sw.WriteLine("Valvarel.Push.Installer.Service.exe --uninstall");
                                        sw.WriteLine("Valvarel.Push.Installer.Service.exe --install");
                                        sw.WriteLine("sc start ValvarelPushInstallerService");
                                    }
                                }

                                var secretKey = ValvarelWebHost.GetSecretKey();
                                var configFileName = "config.cfg";
                                var configFilePath = Path.Combine(_storageDirectory, configFileName);

                                using (FileStream fs = new FileStream(configFilePath, FileMode.Create, FileAccess.Write))
                                {
                                    using (StreamWriter sw = new StreamWriter(fs))
                                    {
                                        sw.WriteLine("RemoteHostAddresses=" + ValvarelWebHost.GetAgentServiceHostAndPort());
                                        sw.WriteLine("RemoteSecretKey=" + secretKey);
                                        sw.WriteLine("ServerTaskId=" + ipInstallationProperty.TaskIdOfProperty);
                                        sw.WriteLine("FileName=" + msiFileName);
                                        // InstallLocation is written only when a group was chosen;
                                        // Guid.Empty leaves the line out.
                                        if (ipInstallationProperty.GroupId != Guid.Empty)
                                        {
                                            sw.WriteLine("InstallLocation=" + ipInstallationProperty.GroupId);
                                        }
                                    }
                                }
                                // The batch files here get random names inside the per-call
                                // folder, unlike the fixed names in BeginInstallation. They are
                                // deleted with that folder below.
                                var batStoragePath = Path.Combine(storagePath, Guid.NewGuid() + ".bat");
                                File.Create(batStoragePath).Dispose();
                                using (var sw = new StreamWriter(batStoragePath, true))
                                {
                                    sw.WriteLine($"net use X: /delete");
                                }

                                var processStartInfo = new ProcessStartInfo
                                {
                                    FileName = $"cmd.exe",
                                    Arguments = $"/c \"{batStoragePath}\"",
                                    UseShellExecute = false
                                };
                                var process = System.Diagnostics.Process.Start(processStartInfo);
                                process?.WaitForExit();

                                var connectionFailed = false;
                                var batFilePath3 = Path.Combine(storagePath, Guid.NewGuid() + ".bat");

                                // This mapping redirects standard error instead of standard
                                // output. Any non-empty error line counts as a failure, rather
                                // than only lines starting with "System error".
                                processStartInfo = new ProcessStartInfo
                                {
                                    FileName = "net.exe",
                                    UseShellExecute = false,
                                    RedirectStandardError = true
                                };
                                processStartInfo.ArgumentList.Add("use");
                                processStartInfo.ArgumentList.Add("X:");
                                processStartInfo.ArgumentList.Add($"\\\\{ipInstallationProperty.RemoteIpAddress}\\{installDrive}");
                                processStartInfo.ArgumentList.Add($"/USER:{ipInstallationProperty.UserName}");
                                processStartInfo.ArgumentList.Add(ipInstallationProperty.Password ?? string.Empty);

                                process = System.Diagnostics.Process.Start(processStartInfo);
                                if (process != null)
                                {
                                    // Waits at most 45000 ms (45 seconds). Reading the error
                                    // stream afterwards still blocks until net.exe closes it.
                                    process.WaitForExit(45000);
                                }
                                while (process != null && !process.StandardError.EndOfStream)
                                {
                                    var errorLine = process.StandardError.ReadLine();
                                    if (!string.IsNullOrEmpty(errorLine))
                                    {
                                        errorMessage += ipInstallationProperty.RemoteIpAddress + ": " + errorLine + "\n";
                                        savedServerTask.ErrorMessage = errorMessage;
                                        savedServerTask.Status = ServerTaskStatus.Failed;
                                        connectionFailed = true;
                                        break;
                                    }
                                }

                                if (!connectionFailed)
                                {
                                    File.Create(batFilePath3).Dispose();
                                    // The file is emptied twice before appending, so it starts
                                    // with no content.
                                    File.WriteAllText(batFilePath3, string.Empty);

                                    using (StreamWriter sw = new StreamWriter(batFilePath3, true))
                                    {
                                        sw.WriteLine($"IF NOT EXIST \"X:\\Temp\\valvarel\" MKDIR \"X:\\Temp\\valvarel\"");
                                        sw.WriteLine($"copy /y \"{configFilePath}\" X:\\Temp\\valvarel");
                                        sw.WriteLine($"copy /y \"{configFilePath}\" X:\\System32");
                                        sw.WriteLine($"copy /y \"{msiFilePath}\" X:\\Temp\\valvarel");
                                        sw.WriteLine($"copy /y \"{batFilePath}\" X:\\Temp\\valvarel");
                                        sw.WriteLine($"copy /y \"{ValvarelWebHost.WorkingDirectory()}\\{exeFileName}\" X:\\Temp\\valvarel");
                                    }

                                    processStartInfo = new ProcessStartInfo
                                    {
                                        FileName = $"cmd.exe",
                                        Arguments = $"/c \"{batFilePath3}\"",
                                        UseShellExecute = false
                                    };
                                    process = System.Diagnostics.Process.Start(processStartInfo);
                                    process?.WaitForExit();

                                    arguments = $" --computerName {QuoteArgument(ipInstallationProperty.RemoteIpAddress)} --userName {QuoteArgument(ipInstallationProperty.UserName)} --password {QuoteArgument(ipInstallationProperty.Password)} --type Install --path {QuoteArgument(computerInfo.WindowsDirectory + "\\Temp\\valvarel\\" + batFileName)}";

                                    // The install helper is started and not awaited. The success
                                    // line below is recorded right after the start, and the stored
                                    // report is then removed.
                                    Win32.StartProcessAsCurrentUser(
                                        $"{ValvarelWebHost.WorkingDirectory()}\\RemoteInstallation.exe", arguments);
                                    
                                    RemoteInstallerWithIp.RemoveTheComputer(remoteComputerInfo);
                                    var successMessage = isTurkish ? "Kurulum Başarılı" : "Installation Success";
                                    warnMessage += ipInstallationProperty.RemoteIpAddress + ": " + successMessage + "\n";
                                }
                                // The per-call folder is deleted on both the failure and the
                                // success branch of the mapping.
                                Directory.Delete(storagePath, true);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        errorMessage += ipInstallationProperty.RemoteIpAddress + ": " + exception.GetExceptionMessage(ExceptionLanguage.English) + "\n";
                        savedServerTask.ErrorMessage = errorMessage;
                        savedServerTask.Status = ServerTaskStatus.Failed;
                    }

                    // An Html exception entry is added only when none exists for this task under
                    // that key. An existing entry keeps its earlier value.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        var serverTaskEntryOfError = dbContext.ServerTaskEntries.FirstOrDefault(x => x.ServerTaskId == ipInstallationProperty.TaskIdOfProperty
                        && x.Type == ServerTaskEntryType.Html && x.Key == JsonMessageKeys.ServerTaskEntryException);

                        if (serverTaskEntryOfError is null)
                        {
                            var serverTaskEntry = new ServerTaskEntry
                            {
                                Key = JsonMessageKeys.ServerTaskEntryException,
                                Type = ServerTaskEntryType.Html,
                                Value = errorMessage,
                                ServerTaskId = ipInstallationProperty.TaskIdOfProperty
                            };
                            dbContext.ServerTaskEntries.Add(serverTaskEntry);
                        }
                    }

                    if (!string.IsNullOrEmpty(warnMessage))
                    {
                        // The success entry follows the same rule. Status is set to Finished and
                        // ErrorMessage cleared only when this entry is newly added. SuccessMessage
                        // holds the text serialized as one JSON string.
                        var serverTaskEntrySucceed = dbContext.ServerTaskEntries.FirstOrDefault(x => x.ServerTaskId == ipInstallationProperty.TaskIdOfProperty
                        && x.Type == ServerTaskEntryType.Html && x.Key == JsonMessageKeys.ServerTaskEntrySucceed);

                        if (serverTaskEntrySucceed is null)
                        {
                            var serverTaskEntry = new ServerTaskEntry
                            {
                                Key = JsonMessageKeys.ServerTaskEntrySucceed,
                                Type = ServerTaskEntryType.Html,
                                Value = warnMessage,
                                ServerTaskId = ipInstallationProperty.TaskIdOfProperty
                            };

                            savedServerTask.SuccessMessage = JsonConvert.SerializeObject(warnMessage);
                            savedServerTask.ErrorMessage = "";
                            savedServerTask.Status = ServerTaskStatus.Finished;

                            dbContext.ServerTaskEntries.Add(serverTaskEntry);
                        }
                    }
                    // Runs on every path that reaches the end of the inner using block, just
                    // before the single final save.
                    RemoteInstallerWithIp.SetProcess(false);
                    dbContext.SaveChanges();
                }

            }
            catch (Exception exception)
            {
                // The localized message is computed but neither stored nor rethrown, so the method
                // returns normally.
                exception.GetExceptionMessage(ExceptionLanguage.English);
            }
        }

        /// <summary>
        /// Quotes a value so the Windows command-line parser reads it back as exactly one argument.
        /// Null or empty gives a pair of quotes. Backslashes are counted and emitted only when the
        /// next character is known. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes
        /// "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var character in value)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, n backslashes become 2n+1, so they stay literal and the quote is
                // escaped. Before any other character, they are copied as they are.
                builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(character);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Compares the local file's length with the Content-Length header of the remote file and
        /// downloads again only when they differ. A missing local file counts as length 0. A
        /// missing header converts to 0, so an absent file with no header counts as up to date.
        /// Errors from OpenRead are not caught. A failed download deletes the partial file and
        /// returns false.
        /// </summary>
        private static bool CheckFile(string msiName, string msiPath, string culture)
        {
            long fileLength = 0;
            var file = new FileInfo(msiPath);
            if (file.Exists)
            {
                fileLength = file.Length;
            }
            using (var webClient = new WebClient())
            {
                webClient.OpenRead($"https://downloads.example/{msiName}");
                Int64 totalSize = Convert.ToInt64(webClient.ResponseHeaders["Content-Length"]);
                if (totalSize != fileLength)
                {
                    try
                    {
                        webClient.DownloadFile(new Uri($"https://downloads.example/{msiName}"), msiPath);
                    }
                    catch (Exception exception)
                    {
                        exception.GetExceptionMessage(culture.GetLanguageEnum());
                        File.Delete(msiPath);
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// For each deployment id it marks the deployment Started and finds its installer. It
        /// stages the MSI and two configs in a folder named "{id}zipFile", then runs a batch that
        /// builds a self-extracting archive named by the deployment id. It moves the result into
        /// the offline installers folder. Each deployment ends Finished or Failed, and
        /// ScheduleUpdateInstallerHelper.Done runs after the loop, also when the outer catch ran.
        /// </summary>
        public async Task CreateInstallerPackage(List<Guid> deploymentIds, CreateInstallerDto createInstallerDto, string culture = null)
        {
            using (var dbContext = new ValvarelDbContext(new DbContextOptionsBuilder<ValvarelDbContext>()
                .UseCustomContextOptionBuilder(_connectionString).Options))
            {
                try
                {
                    // The archiver and the self-extractor stub are expected next to the entry
                    // assembly.
                    var workingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    var offlineInstallerPath = ValvarelWebHost.OfflineInstallersPath();
                    var secretKey = ValvarelWebHost.GetSecretKey();
                    var msiConfig = "config.cfg";
                    var zipConfig = "config.txt";

                    var sfxHandler = "LansaRa.SfxHandler.exe";
                    var archiveCreator = "LansaRa.ArchiveCreater.exe";
                
                    foreach (var deploymentId in deploymentIds)
                    {
                        // Ids without a deployment row are skipped without any status change.
                        var deployment = await dbContext.Deployments.FirstOrDefaultAsync(x => x.Id == deploymentId);
                        if (deployment != null)
                        {
                            // Started is saved before the work starts, so a crash leaves
                            // deployments in Started and not Finished.
                            deployment.Status = DeploymentStatus.Started;
                            await dbContext.SaveChangesAsync();

                            var installer = await dbContext.Installers.FirstOrDefaultAsync(x => 
                                x.AgentType == deployment.AgentType
                                && x.Architecture == deployment.Architecture
                                && x.ValvarelOperatingSystem == deployment.ValvarelOperatingSystem
                                && x.Language == deployment.Language);

                            // An exact flag match is tried first. If it fails, the fallback tries
                            // the other of Windows10 alone and the combined
                            // Windows10|Windows81|Windows7, so each form falls back to the other.
                            if (installer == null &&
                                deployment.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.Windows10)
                            {
                                var operatingSystemFlag = ValvarelOperatingSystemFlag.Windows10
                                                          |  ValvarelOperatingSystemFlag.Windows81 | ValvarelOperatingSystemFlag.Windows7;
                                installer = await dbContext.Installers.FirstOrDefaultAsync(x =>
                                    x.AgentType == deployment.AgentType &&
                                    x.Architecture == deployment.Architecture &&
                                    x.ValvarelOperatingSystem == operatingSystemFlag &&
                                    x.Language == deployment.Language);
                            }
                            else if(installer == null && deployment.ValvarelOperatingSystem == (ValvarelOperatingSystemFlag.Windows10
                                         |  ValvarelOperatingSystemFlag.Windows81 | ValvarelOperatingSystemFlag.Windows7))
                            {
                                var operatingSystemFlag = ValvarelOperatingSystemFlag.Windows10;
                                installer = await dbContext.Installers.FirstOrDefaultAsync(x =>
                                    x.AgentType == deployment.AgentType &&
                                    x.Architecture == deployment.Architecture &&
                                    x.ValvarelOperatingSystem == operatingSystemFlag &&
                                    x.Language == deployment.Language);
                            }
                            // A missing installer, or one with an empty Version because its
                            // download has not finished, marks this deployment Failed and moves on
                            // to the next id.
                            if (installer is null || string.IsNullOrEmpty(installer.Version))
                            {
                                deployment.Status = DeploymentStatus.Failed;
                                await dbContext.SaveChangesAsync();
                                continue;
                            }
                            //folder used to make a zip file
                            var extractPath = Path.Combine(offlineInstallerPath, $"{deployment.Id}zipFile");
                            
                            //If process was failed previously, folders and file will be deleted 
                            if (createInstallerDto.IsTryAgain)
                            {
                                var filePath = Path.Combine(offlineInstallerPath, $"{deployment.Id}");
                                var directoryPath = Path.Combine(offlineInstallerPath, $"{deployment.Id}zipFile");
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }
                                else if (Directory.Exists(directoryPath))
                                {
                                    Directory.Delete(directoryPath, true);
                                }
                            }
                            var batPath = Path.Combine(extractPath, "valvarelBatch.bat");
                            if (!extractPath.EndsWith(Path.DirectorySeparatorChar))
                            {
                                extractPath += Path.DirectorySeparatorChar;
                            }
                            if (!Directory.Exists(extractPath))
                            {
                                Directory.CreateDirectory(extractPath);
                            }

                            deployment.Version = installer.Version;
                            var installerFileName = InstallerModelHelper.GetInstallerFileName(installer, false);
                            var msiPackageName = installerFileName + ".msi";

                            // Changes the shared dto, so after the first deployment every later
                            // one in this call already sees the https host.
                            if (CertificatesHelper.IsHttpsEnable() && createInstallerDto.Host.StartsWith("http://"))
                            {
                                createInstallerDto.Host = createInstallerDto.Host.Replace("http://", "https://");
                            }

                            // Copies the installer file, named by its Id, into the staging folder
                            // under its readable MSI name.
                            File.Copy(Path.Combine(offlineInstallerPath, "" + installer.Id), Path.Combine(extractPath, msiPackageName), true);

                            // OpenOrCreate does not truncate, so the lines overwrite the start of
                            // any existing file. The lines are the host, the secret key and, when
                            // a group was chosen, InstallLocation.
                            using (FileStream fs = new FileStream(Path.Combine(extractPath, msiConfig), FileMode.OpenOrCreate, FileAccess.ReadWrite))
                            {
                                using (StreamWriter sw = new StreamWriter(fs))
                                {
                                    sw.WriteLine("RemoteHostAddresses=" + createInstallerDto.Host);
                                    sw.WriteLine("RemoteSecretKey=" + secretKey);
                                    if (createInstallerDto.GroupId != Guid.Empty)
                                    {
                                        sw.WriteLine("InstallLocation=" + createInstallerDto.GroupId);
                                    }
                                }
                            }

                            // The block between the ;!@Install@! markers follows the 7-Zip SFX
                            // configuration format: on extraction it runs msiexec with /i on the
                            // package, without a progress window.
                            using (FileStream fs = new FileStream(Path.Combine(extractPath, zipConfig), FileMode.OpenOrCreate))
                            {
                                using (StreamWriter sw = new StreamWriter(fs))
                                {
                                    sw.WriteLine(";!@Install@!UTF-8!");
                                    sw.WriteLine("ExecuteFile=\"msiexec.exe\"");
                                    sw.WriteLine("ExecuteParameters=\"/i {0}\"", msiPackageName);
                                    sw.WriteLine("Progress=\"no\"");
                                    sw.WriteLine(";!@InstallEnd@!");
                                }
                            }

                            using (FileStream fs = new FileStream(batPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                            {
                                using (StreamWriter sw = new StreamWriter(fs))
                                {
                                    // The batch deletes old outputs, archives the MSI and
                                    // config.cfg with compression level 3 and the BCJ2 filter,
                                    // then uses copy /b to join the stub, config.txt and the
                                    // archive into one extension-less file named by the deployment
                                    // id.
                                    sw.WriteLine("del \"{0}.7z\"", Path.Combine(extractPath, deployment.Id.ToString()));
                                    sw.WriteLine("del \"{0}\"", Path.Combine(extractPath, deployment.Id.ToString()));
                                    sw.WriteLine("\"{0}\" a \"{1}.7z\" \"{2}\" + \"{3}\" -mx=3 -mf=BCJ2", Path.Combine(workingDirectory, archiveCreator),
                                        Path.Combine(extractPath, deployment.Id.ToString()), Path.Combine(extractPath, msiPackageName), Path.Combine(extractPath, msiConfig));
                                    sw.WriteLine("copy /b \"{0}\" + \"{1}\" + \"{2}.7z\" \"{3}\"", Path.Combine(workingDirectory, sfxHandler), Path.Combine(extractPath, zipConfig),
                                        Path.Combine(extractPath, deployment.Id.ToString()), Path.Combine(extractPath, deployment.Id.ToString()));
                                }
                            }

                            // UseShellExecute lets the .bat path run through its shell
                            // association, with the window hidden. The code waits for it to finish
                            // before the move.
                            try
                            {
                                ProcessStartInfo processStartInfo = new ProcessStartInfo
                                {
                                    FileName = batPath,
                                    UseShellExecute = true,
                                    CreateNoWindow = true,
                                    WindowStyle = ProcessWindowStyle.Hidden
                                };


                                System.Diagnostics.Process.Start(processStartInfo)?.WaitForExit();

                                // The two-argument File.Move throws when the output is missing or
                                // the destination already exists, and the catch then marks the
                                // deployment Failed.
                                File.Move(Path.Combine(extractPath, deployment.Id.ToString()), Path.Combine(offlineInstallerPath, deployment.Id.ToString()));
                                Directory.Delete(extractPath, true);
                                deployment.Status = DeploymentStatus.Finished;
                                await dbContext.SaveChangesAsync();
                            }
                            catch (Exception exception)
                            {
                                Console.WriteLine(exception.GetExceptionMessage(culture.GetLanguageEnum()));
                                Directory.Delete(extractPath, true);
                                deployment.Status = DeploymentStatus.Failed;
                                await dbContext.SaveChangesAsync();
                            }
                        }
                    }
                    await dbContext.SaveChangesAsync();
                }
                catch (Exception exception)
                {
                    Console.Write(exception.GetExceptionMessage(culture.GetLanguageEnum()));
                }

                // Runs after both the normal path and the outer catch.
                ScheduleUpdateInstallerHelper.Done();
            }
        }
        /// <summary>
        /// Maps a numeric platform code to an OS and architecture. Any code other than 1 to 4
        /// leaves Undefined and normally matches nothing. Codes 3 and 4 map to the same values.
        /// </summary>
        private async Task<Valvarel.RemoteAdministrator.Models.Installer> FindInstaller(ValvarelDbContext dbContext, int platform, string edition, string language)
        {
            // Enum.Parse throws for an edition name that AgentType does not define. Any language
            // other than exactly "en" selects Turkish.
            AgentType agentType = Enum.Parse<AgentType>(edition);
            var languageEnum = language == "en" ? Language.English : Language.Turkish;
            DeviceArchitecture architecture = DeviceArchitecture.Undefined;
            ValvarelOperatingSystemFlag valvarelOperatingSystem = ValvarelOperatingSystemFlag.Undefined;
            switch (platform)
            {
                case 1:
                    valvarelOperatingSystem = ValvarelOperatingSystemFlag.Linux;
                    architecture = DeviceArchitecture.Amd64;
                    break;
                case 2:
                    valvarelOperatingSystem = ValvarelOperatingSystemFlag.Linux;
                    architecture = DeviceArchitecture.X86;
                    break;
                case 3:
                    valvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows10;
                    architecture = DeviceArchitecture.Amd64;
                    break;
                case 4:
                    valvarelOperatingSystem = ValvarelOperatingSystemFlag.Windows10;
                    architecture = DeviceArchitecture.Amd64;
                    break;
            }

            // Compares the OS flag exactly instead of using HasFlag, so a combined Windows entry
            // does not match Windows10 here. Version != null excludes installers whose download is
            // in progress, but an empty string would still match.
            var installer = await dbContext.Installers.FirstOrDefaultAsync(x => x.AgentType == agentType
                           && x.Architecture == architecture
                           && x.ValvarelOperatingSystem == valvarelOperatingSystem
                           && x.Language == languageEnum
                           && x.Version != null);
            return installer;
        }

        public async Task DownloadInstallerAndCreateDeployment(Guid id,
            Guid newDeploymentId, 
            string culture = null, 
            bool isCreateDeployment = false,
            CreateInstallerDto createInstallerDto = null, 
            Guid? userId = null,
            ServerTask serverTask = null)
        {
            // Without a connection string, no context can be built, so the call does nothing.
            if (string.IsNullOrEmpty(_connectionString))
            {
                return;
            }
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            using (var dbContext = new ValvarelDbContext(optionsBuilder.Options))
            {
                await DownloadInstallerAndCreateDeployment(dbContext, id, newDeploymentId, culture, isCreateDeployment, createInstallerDto, userId, serverTask);
            }
        }
        /// <summary>
        /// Downloads the installer's zip with progress broadcasts, reads its JSON config.cfg, and
        /// extracts the package to the offline folder under the installer Id. It then restores
        /// Version and marks the task Finished. Cancellation is driven through
        /// InstallerCancellationHelper registrations keyed by task id and installer id.
        /// </summary>
        public async Task DownloadInstallerAndCreateDeployment(ValvarelDbContext dbContext, Guid id,
            Guid newDeploymentId, 
            string culture = null, 
            bool isCreateDeployment = false,
            CreateInstallerDto createInstallerDto = null, 
            Guid? userId = null,
            ServerTask serverTask = null)
        {
            if (_hub is null)
            {
                return;
            }
            var savedInstaller = await dbContext.Installers.FirstOrDefaultAsync(x => x.Id == id);
             if (savedInstaller is null)
             {
                 return;
             }

            // Version is cleared and saved before the registration check below, so the installer
            // reads as not yet available even when the method then returns early.
            savedInstaller.Version = null;
            await dbContext.SaveChangesAsync();

            // An installer id already registered with the helper ends the call here, without a new
            // task or a new download.
            if(InstallerCancellationHelper.GetInstaller(Guid.Empty, id) != null)
            {
                return;
            }
            if (serverTask is null)
            {
                var eventName = savedInstaller.AgentType == AgentType.UpdateServer ? "Update Server Installer Download" : "Installer Download";
                // When no task is passed in, a Started task is created with an entry holding the
                // installer id. Both are saved before the download begins.
                serverTask = ServerTaskHelper.CreateServerTask(eventName, ServerTaskStatus.Started, ServerTaskType.Common, string.Empty, userId);

                var serverTaskEntry = ServerTaskHelper.CreateServerTaskEntry(JsonMessageKeys.InstallerId, savedInstaller.Id.ToString(), ServerTaskEntryType.JSON, serverTask.Id, userId);
                serverTask.ServerTaskEntries.Add(serverTaskEntry);
                await dbContext.ServerTaskEntries.AddAsync(serverTaskEntry);

                await dbContext.ServerTasks.AddAsync(serverTask);
                await dbContext.SaveChangesAsync();
            }

            var fileName = "";

            // Update server installers use one of two fixed bundle names, chosen only by whether
            // the OS flag is exactly Linux. Every other agent type uses the helper's file name.
            // ".zip" is appended in both cases.
            if (savedInstaller.AgentType == AgentType.UpdateServer)
            {
                if (savedInstaller.ValvarelOperatingSystem == ValvarelOperatingSystemFlag.Linux)
                {
                    fileName = "setups/csc_linux_update_server_installer_bundle";
                }
                else
                {
                    fileName = "setups/csc_win_update_server_installer_bundle";
                }
            }
            else
            {
                fileName = InstallerModelHelper.GetInstallerFileName(savedInstaller, false);
            }
            fileName += ".zip";

            var offlineInstallerPath = ValvarelWebHost.OfflineInstallersPath();
            // The zip is downloaded into a GUID-named temporary folder, which is removed on
            // completion or failure.
            var tempExtractFolder = Guid.NewGuid().ToString();
            var extractPath = Path.Combine(offlineInstallerPath, tempExtractFolder);
            if (!extractPath.EndsWith(Path.DirectorySeparatorChar))
            {
                extractPath += Path.DirectorySeparatorChar;
            }
            if (!Directory.Exists(extractPath))
            {
                Directory.CreateDirectory(extractPath);
            }

            var filePath = Path.Combine(extractPath, "" + savedInstaller.Id);


            using (HttpClient httpClient = new HttpClient())
            {
                var url = $"https://downloads.example/{fileName}";
                // The token is cancelled from the progress handler once the registration for this
                // installer disappears.
                CancellationTokenSource cancelToken = new CancellationTokenSource();
                var token = cancelToken.Token;
                // Registers this download so the progress handler and the check after the download
                // can tell whether it is still wanted.
                InstallerCancellationHelper.AddInstaller(serverTask.Id, id);
                // -1 never equals a real percentage, so the first progress report is always
                // broadcast.
                int? percentage = -1;
                try
                {
                    using (var client = new HttpClientDownloadWithProgress(httpClient, url, filePath,token))
                    {
                        // Each report first checks the registration and cancels the download when
                        // it has been removed. Otherwise it broadcasts the percentage to all
                        // clients when it differs from the last stored value, and stores the new
                        // value as an int.
                        client.ProgressChanged += async (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                        {
                            var registeredInstaller = InstallerCancellationHelper.GetInstaller(Guid.Empty, id);
                            if (registeredInstaller is null)
                            {
                                cancelToken.Cancel();
                                return;
                            }
                            if (percentage != progressPercentage)
                            {
                                percentage = (int?)progressPercentage.Value;
                                await _hub.Clients.All.SendAsync("onDownloadProgressData", new { Id = savedInstaller.Id, Percentage = percentage });
                            }
                        };

                        await client.StartDownload();
                    }

                    // The registration is checked again under the task id. A removed registration
                    // skips extraction, and the else branch below only deregisters.
                    var downloadInstaller = InstallerCancellationHelper.GetInstaller(serverTask.Id, id);
                    if (downloadInstaller != null)
                    {
                        using (var archive = ZipFile.OpenRead(filePath))
                        {
                            // The package's config.cfg is JSON describing an Installer, unlike the
                            // key=value config.cfg files this class writes. Without it the method
                            // returns here.
                            var configModelFile = archive.Entries.FirstOrDefault(x => x.FullName == "config.cfg");
                            if (configModelFile == null)
                                return;

                            var configModelFullPath = Path.GetFullPath(Path.Combine(extractPath, configModelFile.FullName));
                            Valvarel.RemoteAdministrator.Models.Installer installer;
                            // The extracted path must stay under the temporary folder. A path that
                            // resolves outside it ends the method without extracting anything.
                            if (configModelFullPath.StartsWith(extractPath, StringComparison.Ordinal))
                            {
                                configModelFile.ExtractToFile(configModelFullPath);
                                using (var fileStream = new StreamReader(configModelFullPath))
                                {
                                    var jsonString = fileStream.ReadToEnd();
                                    installer = JsonConvert.DeserializeObject<Valvarel.RemoteAdministrator.Models.Installer>(jsonString);
                                }
                            }
                            else
                            {
                                return;
                            }

                            if (installer is null) return;

                            // Every entry with one of these extensions is extracted over the same
                            // file, {offline}\{Id}, so with several matches the last one wins.
                            // Each match also repeats the deregistration, the version update, the
                            // broadcast and the save.
                            foreach (var entry in archive.Entries)
                            {
                                if (entry.FullName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                                    || entry.FullName.EndsWith(".deb", StringComparison.OrdinalIgnoreCase)
                                    || entry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                    || entry.FullName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                                    || entry.FullName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                                {
                                    //savedInstaller install file name is the id of the installer.
                                    var entryFullPath = Path.GetFullPath(Path.Combine(offlineInstallerPath, "" + savedInstaller.Id));
                                    if (entryFullPath.StartsWith(offlineInstallerPath, StringComparison.Ordinal))
                                    {
                                        entry.ExtractToFile(entryFullPath, true);

                                        InstallerCancellationHelper.RemoveInstaller(serverTask.Id, id, downloadInstaller);
                                        savedInstaller.Version = installer.Version;
                                        // DotnetVersion is taken from the package config only for
                                        // update server packages and is cleared for every other
                                        // type.
                                        savedInstaller.DotnetVersion = installer.AgentType == AgentType.UpdateServer
                                            ? installer.DotnetVersion
                                            : string.Empty;
                                        serverTask.Status = ServerTaskStatus.Finished;
                                        // Sending Version instead of Percentage tells clients the
                                        // installer is ready. The save right after makes the
                                        // restored Version visible to installation lookups.
                                        await _hub.Clients.All.SendAsync("onDownloadProgressData", new { Id = savedInstaller.Id, Version = installer.Version });
                                        await dbContext.SaveChangesAsync();
                                    }
                                }
                            }
                        }
                    } else
                    {
                        InstallerCancellationHelper.RemoveInstaller(serverTask.Id, id);
                    }

                    Directory.Delete(extractPath, true);
                }
                catch (Exception exception)
                {
                    serverTask.ErrorMessage = exception.GetExceptionMessage(culture.GetLanguageEnum());
                    InstallerCancellationHelper.RemoveInstaller(serverTask.Id, id);
                    Directory.Delete(extractPath, true);
                    serverTask.Status = ServerTaskStatus.Failed;
                    await dbContext.SaveChangesAsync();
                }
            }
        }
    }
}
