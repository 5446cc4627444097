using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valvarel.RemoteAdministrator.Common.Core;

namespace Valvarel.RemoteAdministrator.Common.Helpers
{
    /// <summary>
    /// Reads and updates the settings files that sit beside the running program.
    /// </summary>
    public static class AppSettingsHelper
    {
        /// <summary>
        /// appsettings.json as its model; null when the file can't be read.
        /// </summary>
        public static AppSettingsObjects GetAppSettingsObject()
        {
            return Read<AppSettingsObjects>(ValvarelWebHost.GetAppSettingsPath());
        }

        /// <summary>
        /// True reads appsettingsRemote.json, false appsettingsAgent.json; null when the file
        /// can't be read.
        /// </summary>
        public static AppSettingsRemoteAndAgentObjects GetAppSettingsRemoteAndAgentObjects(bool remote)
        {
            return Read<AppSettingsRemoteAndAgentObjects>(remote
                ? ValvarelWebHost.GetAppSettingsRemotePath()
                : ValvarelWebHost.GetAppSettingsAgentPath());
        }

        /// <summary>
        /// Writes the connection string as given into ConnectionStrings:DefaultConnection.
        /// </summary>
        public static void UpdateConnectionString(string connectionString)
        {
            Update(json =>
            {
                var section = json["ConnectionStrings"] as JObject ?? new JObject();
                section["DefaultConnection"] = connectionString;
                json["ConnectionStrings"] = section;
            });
        }

        /// <summary>
        /// Writes the Redis host and port into Valvarel:RedisHostAndPort.
        /// </summary>
        public static void UpdateRedis(string redisHostAndPort)
        {
            Update(json =>
            {
                var section = json["Valvarel"] as JObject ?? new JObject();
                section["RedisHostAndPort"] = redisHostAndPort;
                json["Valvarel"] = section;
            });
        }

        /// <summary>
        /// Opens an inbound port in the Windows firewall. Other hosts have no such firewall, so
        /// there it does nothing; a failure never stops the start.
        /// </summary>
        public static void AddFirewallRule(string name, int port, string protocol)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                using var process = Process.Start(new ProcessStartInfo("netsh",
                    $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol={protocol} localport={port}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                process?.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Firewall rule {name} could not be added: {e.Message}");
            }
        }

        private static T Read<T>(string path) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Update(Action<JObject> change)
        {
            var path = ValvarelWebHost.GetAppSettingsPath();
            var json = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            change(json);
            File.WriteAllText(path, json.ToString());
        }
    }
}
