/*
 * Exports threat detections that have not yet been sent, read from the database, to a configured
 * syslog server, and sends notifications to the same server. SendMessageToSyslog opens its own
 * context from the web host's connection string and loads the server row and the source-identifier
 * setting. It builds one ThreatSyslogMessage per file or URL entry and passes it to
 * sendThreatLogs. sendThreatLogs renders LEEF, JSON or CEF text and hands it to SendSyslogMessage.
 * That method builds a fresh serializer and sender per message, and its true/false result becomes
 * the entry's IsSentToSysLog flag, saved once per batch.
 */
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.Extensions;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Language = weltaRel.ExceptionHandler.Models.Language;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SyslogNet.Client;
using System.Reflection;
using SyslogNet.Client.Serialization;
using SyslogNet.Client.Transport;

namespace Valvarel.RemoteAdministrator.Helpers;

public class SyslogHelper
{
    /// <summary>
    /// Runs one export pass: first the unsent file-scan entries, then the unsent URL entries, each
    /// batch capped by Take. Callers get control back at the first await and cannot observe the
    /// result; failures anywhere in the body land in the catch below.
    /// </summary>
    public static async void SendMessageToSyslog()
    {
        try
        {
            var connection = ValvarelWebHost.ConnectionString();
            // With no connection string nothing is read or sent, and no flags change.
            if (string.IsNullOrEmpty(connection))
            {
                return;
            }
            var builder = new DbContextOptionsBuilder<ValvarelDbContext>();
            builder.UseCustomContextOptionBuilder(connection);
            // The context lives until the method ends, so both batches and both saves share it and
            // its change tracking.
            using var dbContext = new ValvarelDbContext(builder.Options, null);

            var valvarelServer = dbContext.ValvarelServers.FirstOrDefault(x => x.Type == ValvarelServerType.LogServer);

            // Nothing is exported unless a syslog server row (LogServer, as the console stores it)
            // exists with export switched on.
            // Only the first matching row is used.
            if (valvarelServer != null && valvarelServer.ExportLogsToSyslog == true)
            {
                // The key is matched exactly as spelled. With no such row the value is null, so
                // LocalHostName is null and CreateSyslogMessage falls back to
                // Environment.MachineName.
                var syslogLogSourceIdentifler= dbContext.Settings.FirstOrDefault(x => x.Key == "SyslogLogSourceIdentifler")?.Value;

                //Her seferinde 10 bin log gonderiyor
                var threatLogs = dbContext.FileScanLogEntries.Include(x => x.Threat).Include(x => x.ScanLog).Where(x => x.IsSentToSysLog == false).Take(10000);

                // Entities from this query are tracked, so the flag assigned at the bottom of the
                // loop is written by the SaveChangesAsync after it.
                foreach (var fileThreat in threatLogs)
                {
                    var agent = dbContext.Agents.Include(x => x.Device).FirstOrDefault(x => x.Id == fileThreat.AgentId);

                    // With no matching scan log, ScanType becomes an empty string further down.
                    var scanlog = dbContext.ScanLogs.FirstOrDefault(x => x.Id == fileThreat.ScanLogId);

                    var threatSyslogMessage = new ThreatSyslogMessage();

                    // With no agent, DeviceName, DeviceIP and both versions keep their default
                    // values, and the message is still sent.
                    if(agent != null)
                    {
                        threatSyslogMessage.DeviceName = agent?.Device?.Name??string.Empty;
                        threatSyslogMessage.EngineVersion = agent.AntivirusEngineVersion;
                        threatSyslogMessage.DatabaseVersion = agent.AntivirusDatabaseVersion;
                        threatSyslogMessage.DeviceIP = agent?.Device?.HostAddressIpAddress??string.Empty;
                    }

                    // For an enum, GetHashCode gives a number derived from the underlying value.
                    // For an int-backed enum it is that value itself, e.g. a member defined as 3
                    // gives Severity 3.
                    threatSyslogMessage.Severity = valvarelServer.SeverityType.GetHashCode();
                    threatSyslogMessage.DevTime = fileThreat.CreationTime;
                    // Threat is loaded by the Include above, so its Name is read from the same
                    // query.
                    threatSyslogMessage.ThreatName = fileThreat.Threat.Name;
                    threatSyslogMessage.Fingerprint = fileThreat.Fingerprint;
                    threatSyslogMessage.FileSize = fileThreat.Size;
                    // Enum.GetName returns null when scanlog.ScanType is not a defined
                    // ScanTypeEnum member.
                    threatSyslogMessage.ScanType = scanlog != null ? Enum.GetName(typeof(ScanTypeEnum), scanlog.ScanType) : string.Empty;
                    threatSyslogMessage.ThreatType = "File";
                    threatSyslogMessage.ThreatLocation = fileThreat.Location;
                    threatSyslogMessage.DetectedTime = fileThreat.DetectedAt;
                    // Actions outside the five mapped cases give an empty string.
                    threatSyslogMessage.ActionTaken = getActionTakenValue(fileThreat.Action);
                    threatSyslogMessage.EventId = "File scanner cleaned a virus";
                    threatSyslogMessage.Cat = "LansaRa Threat Event";
                    // Version.ToString prints all four parts of the entry assembly's version, such
                    // as 1.2.0.0.
                    threatSyslogMessage.RemoteVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                    // The flag is set only when the message was sent; an entry whose send failed
                    // is picked up again on the next call.
                    fileThreat.IsSentToSysLog = sendThreatLogs(threatSyslogMessage, valvarelServer, syslogLogSourceIdentifler);
                }

                // If an exception is thrown inside the loop, control jumps to the catch before
                // this save. The flags set in memory are then not stored, and those entries are
                // selected again on the next call.
                await dbContext.SaveChangesAsync();


                // URL entries have no scan log, fingerprint, size or location, so those message
                // fields stay at their defaults.
                var threats = dbContext.UrlScanLogEntries.Include(x => x.Threat).Where(x => x.IsSentToSysLog == false).Take(10000);



                foreach (var urlThreat in threats)
                {
                    var agent = dbContext.Agents.Include(x => x.Device).FirstOrDefault(x => x.Id == urlThreat.AgentId);

                    var threatSyslogMessage = new ThreatSyslogMessage();

                    if(agent != null)
                    {
                        threatSyslogMessage.DeviceName = agent?.Device?.Name ?? string.Empty;
                        threatSyslogMessage.EngineVersion = agent.AntivirusEngineVersion;
                        threatSyslogMessage.DatabaseVersion = agent.AntivirusDatabaseVersion;
                        threatSyslogMessage.DeviceIP = agent?.Device?.HostAddressIpAddress??string.Empty;
                    }
                    threatSyslogMessage.Severity = valvarelServer.SeverityType.GetHashCode();
                    threatSyslogMessage.DevTime = urlThreat.CreationTime;
                    threatSyslogMessage.ThreatName = urlThreat.Threat.Name;
                    // URL detections are always reported with the fixed scan type "RealTime".
                    threatSyslogMessage.ScanType = "RealTime";
                    threatSyslogMessage.ThreatType = "Url";
                    threatSyslogMessage.DetectedTime = urlThreat.DetectedAt;
                    threatSyslogMessage.ActionTaken = getActionTakenValue(urlThreat.Action);
                    threatSyslogMessage.EventId = "URL scanner cleaned a virus";
                    threatSyslogMessage.Cat = "LansaRa Threat Event";
                    threatSyslogMessage.RemoteVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                    urlThreat.IsSentToSysLog = sendThreatLogs(threatSyslogMessage, valvarelServer, syslogLogSourceIdentifler);
                }

                await dbContext.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {

            // The handler's return value is discarded and nothing is rethrown, so a failed pass is
            // invisible to the caller.
            ExceptionHandler.GetExceptionMessage(ex, Language.English);
        }
    }


    /// <summary>
    /// Formats one detection in the server's configured format and sends it, and tells whether it
    /// was sent. If LogsFormatType matches none of the three branches, nothing is sent.
    /// </summary>
    public static bool sendThreatLogs(ThreatSyslogMessage threatSyslogMessage, ValvarelServer valvarelServer, string syslogLogSourceIdentifler)
    {
        if (valvarelServer.LogsFormatType == ExportedLogsFormat.LEEF)
        {
            // The LEEF text begins with the numeric severity, the UTC time formatted by the
            // current culture, a fixed host tag and two dashes. U+FEFF comes before the
            // pipe-separated header, and tab-separated key=value pairs follow. With Severity 3 it
            // starts "3 <time> LansaRaSecurityCenter - - ".
            var message = $"{threatSyslogMessage.Severity} {DateTime.UtcNow} LansaRaSecurityCenter - - {(char)65279}LEEF:1.0|LansaRa|LansaRa Security Center|{threatSyslogMessage.RemoteVersion}|{threatSyslogMessage.EventId}|cat={threatSyslogMessage.Cat}";

            message += $"\tSeverity={threatSyslogMessage.Severity}";
            message += $"\tDevTime={threatSyslogMessage.DevTime}";
            message += $"\tDeviceName={threatSyslogMessage.DeviceName}";
            message += $"\tThreatName={threatSyslogMessage.ThreatName}";
            message += $"\tFingerprint={threatSyslogMessage.Fingerprint}";
            message += $"\tFileSize={threatSyslogMessage.FileSize}";
            message += $"\tScanType={threatSyslogMessage.ScanType}";
            message += $"\tEngineVersion={threatSyslogMessage.EngineVersion}";
            message += $"\tDatabaseVersion={threatSyslogMessage.DatabaseVersion}";
            message += $"\tThreatType={threatSyslogMessage.ThreatType}";
            message += $"\tThreatLocation={threatSyslogMessage.ThreatLocation}";
            message += $"\tDetectedTime={threatSyslogMessage.DetectedTime}";
            message += $"\tDeviceIP={threatSyslogMessage.DeviceIP}";
            message += $"\tActionTaken={threatSyslogMessage.ActionTaken}";
            message += $"\tEventId={threatSyslogMessage.EventId}";
            message += $"\tCat={threatSyslogMessage.Cat}";
            message += $"\tRemoteVersion={threatSyslogMessage.RemoteVersion}";


            return SendSyslogMessage(message, valvarelServer, syslogLogSourceIdentifler);

        }
        else if (valvarelServer.LogsFormatType == ExportedLogsFormat.JSON)
        {
            // JSON carries every property of the message object, including EventId and Cat, which
            // CEF leaves out of its attribute list.
            var message = JsonConvert.SerializeObject(threatSyslogMessage); //Newtonsoft.Json

            return SendSyslogMessage(message, valvarelServer, syslogLogSourceIdentifler);
        }
        else if (valvarelServer.LogsFormatType == ExportedLogsFormat.CEF)
        {
            // Unlike LEEF, CEF has no leading severity. Severity is the last header field, after
            // Cat, and the attribute list omits Severity, EventId and Cat.
            var message = $"{DateTime.UtcNow} LansaRaSecurityCenter - - {(char)65279}CEF:0|LansaRa|LansaRa Security Center|{threatSyslogMessage.RemoteVersion}|{threatSyslogMessage.EventId}|{threatSyslogMessage.Cat}|{threatSyslogMessage.Severity}";

            message += $"\tDevTime={threatSyslogMessage.DevTime}";
            message += $"\tDeviceName={threatSyslogMessage.DeviceName}";
            message += $"\tThreatName={threatSyslogMessage.ThreatName}";
            message += $"\tFingerprint={threatSyslogMessage.Fingerprint}";
            message += $"\tFileSize={threatSyslogMessage.FileSize}";
            message += $"\tScanType={threatSyslogMessage.ScanType}";
            message += $"\tEngineVersion={threatSyslogMessage.EngineVersion}";
            message += $"\tDatabaseVersion={threatSyslogMessage.DatabaseVersion}";
            message += $"\tThreatType={threatSyslogMessage.ThreatType}";
            message += $"\tThreatLocation={threatSyslogMessage.ThreatLocation}";
            message += $"\tDetectedTime={threatSyslogMessage.DetectedTime}";
            message += $"\tDeviceIP={threatSyslogMessage.DeviceIP}";
            message += $"\tActionTaken={threatSyslogMessage.ActionTaken}";
            message += $"\tRemoteVersion={threatSyslogMessage.RemoteVersion}";

            return SendSyslogMessage(message, valvarelServer, syslogLogSourceIdentifler);

        }
        // An unmatched format returns false, so the caller leaves the entry unsent and it is
        // retried on every later pass.
        return false;
    }


    /// <summary>
    /// Uses the same three formats as sendThreatLogs, with the notification type's English name as
    /// the event and a fixed notification category. The send result is dropped, and an unmatched
    /// format sends nothing.
    /// </summary>
    public static void sendNotification(NotificationSetting notificationSetting, ValvarelServer valvarelServer,string syslogLogSourceIdentifler)
    {
        if (valvarelServer.LogsFormatType == ExportedLogsFormat.LEEF)
        {
            // The leading severity here is the notification's own SeverityType, not the server's.
            var message = $"{notificationSetting.SeverityType} {DateTime.UtcNow} LansaRaSecurityCenter - - {(char)65279}LEEF:1.0|LansaRa|LansaRa Security Center|{System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()}|{notificationSetting.Type.GetNotificationNameString("en")}|cat=LansaRa Notifications";

            message += $"\tNotification={notificationSetting.Message}";

            SendSyslogMessage(message, valvarelServer, syslogLogSourceIdentifler);

        }
        else if (valvarelServer.LogsFormatType == ExportedLogsFormat.JSON)
        {
            // JSON holds only the Notification text, without the type or severity the other two
            // formats include.
            var message = JsonConvert.SerializeObject(new { Notification = notificationSetting.Message }); //Newtonsoft.Json

            SendSyslogMessage(message, valvarelServer, syslogLogSourceIdentifler);
        }
        else if (valvarelServer.LogsFormatType == ExportedLogsFormat.CEF)
        {
            var message = $"{DateTime.UtcNow} LansaRaSecurityCenter - - {(char)65279}CEF:0|LansaRa|LansaRa Security Center|{System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()}|{notificationSetting.Type.GetNotificationNameString("en")}|LansaRa Notifications|{notificationSetting.SeverityType}";

            message += $"\tNotification={notificationSetting.Message}";

            SendSyslogMessage(message, valvarelServer, syslogLogSourceIdentifler);

        }
    }

    /// <summary>
    /// Wraps the options in an RFC 5424-style message with user-level facility and the current UTC
    /// timestamp. A null host falls back to the machine name, and a null message to the local time
    /// as text.
    /// </summary>
    private static SyslogMessage CreateSyslogMessage(SyslogOptions options, SeverityType severityType)
    {
        return new SyslogMessage(
           DateTimeOffset.UtcNow,
           Facility.UserLevelMessages,
           severityType,
           options.LocalHostName ?? Environment.MachineName,
           options.AppName,
           options.ProcId,
           options.MsgType,
           options.Message ?? DateTime.Now.ToString()
       );
    }


    /// <summary>
    /// Builds the transport for each message and sends it. Any error is reported and swallowed;
    /// the result tells whether the send succeeded.
    /// </summary>
    private static bool SendSyslogMessage(string message, ValvarelServer valvarelServer, string syslogLogSourceIdentifler)
    {
        try
        {
            var syslogOptions = new SyslogOptions();

            syslogOptions.AppName = "LansaRa Security Center";
            // Every transport value other than TCP maps to "udp", so the local-sender branch below
            // is not reached from this method.
            syslogOptions.NetworkProtocol = valvarelServer.SyslogTransportType == SyslogTransportType.TCP ? "tcp" : "udp";
            syslogOptions.Message = message;
            // MsgType carries the server's severity name, while the numeric severity goes into the
            // message through the severityType argument.
            syslogOptions.MsgType = valvarelServer.SeverityType.ToString();
            syslogOptions.LocalHostName = syslogLogSourceIdentifler;
            // A null port falls back to 514, the standard syslog port.
            syslogOptions.SyslogServerPort = valvarelServer.Port ?? 514;
            syslogOptions.SyslogServerHostname = valvarelServer.Host;
            syslogOptions.ProcId = "";
            // The version is fixed at "5424", so the RFC 5424 serializer is always chosen below.
            syslogOptions.SyslogVersion = "5424";

            if (syslogOptions != null)
            {
                // The serializer is picked by SyslogVersion and the sender by protocol. The sender
                // is declared with using, so it is disposed when this block exits, whether Send
                // succeeds or throws.
                ISyslogMessageSerializer SyslogSerializer = syslogOptions.SyslogVersion switch
                {
                    "5424" => new SyslogRfc5424MessageSerializer(),
                    "3164" => new SyslogRfc3164MessageSerializer(),
                    _ => new SyslogLocalMessageSerializer()
                };

                using ISyslogMessageSender SyslogSender = syslogOptions.NetworkProtocol switch
                {
                    "tcp" => new SyslogEncryptedTcpSender(syslogOptions.SyslogServerHostname, syslogOptions.SyslogServerPort,-1,false),
                    "udp" => new SyslogUdpSender(syslogOptions.SyslogServerHostname, syslogOptions.SyslogServerPort),
                    _ => new SyslogLocalSender()
                };

                // The message timestamp is taken here, after the text was built, so it can differ
                // slightly from the time embedded in the LEEF or CEF text.
                var syslogMessage = CreateSyslogMessage(syslogOptions, valvarelServer.SeverityType);

                // Connection or write errors from Send are caught below and turn the result into
                // false. True only means Send returned without throwing.
                SyslogSender.Send(syslogMessage, SyslogSerializer);
                return true;
            }
        }
        catch (Exception ex)
        {
            ExceptionHandler.GetExceptionMessage(ex, Language.English);
        }
        return false;

    }

    /// <summary>
    /// Maps a scan action to the phrase used in ActionTaken.
    /// </summary>
    private static string getActionTakenValue(ScanAction action)
    {
        switch (action)
        {
            case ScanAction.Quarantine:
                {
                    return "cleaned by quarantine";
                }
            case ScanAction.Delete:
                {
                    return "cleaned by deleting";
                }
            case ScanAction.Restore:
                {
                    return "has been restored";
                }
            case ScanAction.AddWhiteList:
                {
                    return "added white list";
                }
            case ScanAction.NoAction:
                {
                    return "no action taken";
                }
            default:
                // Any action not listed above, including values added to ScanAction later, yields
                // an empty ActionTaken.
                return string.Empty;
        }
    }
}
