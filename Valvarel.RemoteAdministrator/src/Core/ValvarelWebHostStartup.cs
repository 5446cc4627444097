/*
 * Starts the web service host. Init prepares the working and web root folders, reads the
 * "Valvarel" section of appsettingsRemote.json into options, adds a firewall rule and initializes
 * ValvarelWebHost; RunAsync then builds and runs a generic host with those options. Init has to
 * run before RunAsync, since RunAsync reads the working directory, web root and options that only
 * Init sets. The settings path is computed once from the working directory and cached in a static
 * field that both steps share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using Valvarel.RemoteAdministrator.Helpers;
using Microsoft.Extensions.Logging.EventLog;

namespace Valvarel.RemoteAdministrator.Core
{
    public static class ValvarelWebHostStartup
    {
        public const string ServiceName = "Valvarel.RemoteAdministrator";
        public const string ServiceDisplayName = "LansaRa Security Center";
        public const string ServiceDescription = "LansaRa Security Center Service";
        
        public const string RunAsServiceFlag = "--run-as-service";
        public const string RegisterServiceFlag = "--register-service";
        public const string UnregisterServiceFlag = "--unregister-service";
        public const string InteractiveFlag = "--interactive";
        public const string LocaleFlag = "--locale";

        public const string DefaultLocale = "en";

        private static string _webRoot;
        private static string _workingDirectory;
        private static string _appSettingsPath;
        private static ValvarelServiceOptions _options;

        public static void Init()
        {
            // Paths are based on the folder of the entry assembly, not the current directory, so
            // files are found wherever the process is started from.
            _workingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            _webRoot = Path.Combine(_workingDirectory, "wwwroot");
            
            // Creating wwwroot here means the web root set in BuildWebHost always exists.
            if (!Directory.Exists(_webRoot))
            {
                Directory.CreateDirectory(_webRoot);
            }

            var appSettingsPath = GetAppSettingsPath();
            // The file is required, so a missing file makes Build throw.
            var config = new ConfigurationBuilder()
                .AddJsonFile(appSettingsPath, optional: false, reloadOnChange: true)
                .Build();

            var section = config.GetSection("Valvarel");
            if (section == null)
            {
                Console.WriteLine("Can not get lansara section");
                throw new FileNotFoundException();
            }
            _options = config.GetSection("Valvarel").Get<ValvarelServiceOptions>();

            // Asks the helper for a firewall rule for TCP port 7501.
            AppSettingsHelper.AddFirewallRule("LansaRaSecurityCenter", 7501, "TCP");
            ValvarelWebHost.Init();
        }
        public static async Task RunAsync(string[] args, CancellationToken token)
        {
            Console.WriteLine("_workingDirectory: " + _workingDirectory);
            Console.WriteLine("_options.Urls: " + _options.Urls[0]);

            // This reuses the path cached by Init, so both builds read the same file, and
            // reloadOnChange keeps this configuration following later edits to it.
            _appSettingsPath = GetAppSettingsPath();
            var config = new ConfigurationBuilder()
                .AddJsonFile(_appSettingsPath, optional: false, reloadOnChange: true)
                .Build();

            Console.WriteLine("Configuration builded");
            var section = config.GetSection("Valvarel");
            if (section == null)
            {
                Console.WriteLine("Can not get lansara section");
                throw new FileNotFoundException();
            }

            // Six random characters are appended to the event log and source names below, so each
            // run gets its own names.
            var logRandomSuffix = GenerateRandomString.Generate(6, false, false);
            // Listening URLs are the configured Urls plus FrontendUrl when it is set; for example,
            // Urls [a] with FrontendUrl b gives [a, b].
            var urlsList = new List<string>(_options.Urls);
            if (!string.IsNullOrEmpty(_options.FrontendUrl))
            {
                urlsList.Add(_options.FrontendUrl);
            }

            string[] urls = urlsList.ToArray();

            await BuildWebHost(args, urls, _workingDirectory, _webRoot, config, logRandomSuffix).Build().RunAsync();
        }

        public static IHostBuilder BuildWebHost(string[] args, string[] urls, string workingDirectory, string webRoot, IConfiguration configuration, string logRandomSuffix) =>
            Host.CreateDefaultBuilder()
                .ConfigureServices(services =>
                {
                    services.Configure<EventLogSettings>(config =>
                    {
                        config.LogName = $"Valvarel.RemoteAdministrator-{logRandomSuffix}";
                        config.SourceName = $"LansaRa Security Center-{logRandomSuffix}";
                    });
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                })
                .ConfigureWebHost(config =>
                {
                    // These settings are applied after the web host defaults, so the URLs, roots
                    // and configuration here are set on top of them.
                    config.UseUrls(urls);
                    config.UseContentRoot(workingDirectory);
                    config.UseWebRoot(webRoot);
                    config.UseConfiguration(configuration);
                    config.UseIISIntegration();
                    config.ConfigureKestrel(serverOptions =>
                    {
                        // Leaves the Server header out of Kestrel responses.
                        serverOptions.AddServerHeader = false;
                    });
                })
                .UseWindowsService();

        /// <summary>
        /// Returns the argument that follows the first case-insensitive match of option; for
        /// example, ["--LOCALE", "de"] with "--locale" gives "de". Returns null when the option is
        /// absent or is the last argument.
        /// </summary>
        private static string GetCommandLineOptionValue(string[] args, string option)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (String.Equals(args[i], option, StringComparison.OrdinalIgnoreCase))
                {
                    var pos = i + 1;
                    if (pos < args.Length)
                    {
                        return args[pos];
                    }
                }
            }

            return null;
        }

        public static String GetAppSettingsPath()
        {
            // Null or empty means the path is not computed yet; Path.Combine needs
            // _workingDirectory from Init, and the result stays cached.
            if (string.IsNullOrEmpty(_appSettingsPath))
            {
                _appSettingsPath = Path.Combine(_workingDirectory, @"appsettingsRemote.json");
            }

            return _appSettingsPath;
        }
    }
}
