using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valvarel.RemoteAdministrator.Helpers;

namespace Valvarel.RemoteAdministrator.AgentService.Core
{
    /// <summary>
    /// Represents an agent service WebHost startup.
    /// </summary>
    public static class ValvarelWebHostStartup
    {
        /// <summary>
        /// Service name.
        /// </summary>
        public const string ServiceName = "Valvarel.RemoteAdministrator.AgentService";

        /// <summary>
        /// Service display name.
        /// </summary>
        public const string ServiceDisplayName = "LansaRa Security Center Agent Service";

        /// <summary>
        /// Service description.
        /// </summary>
        public const string ServiceDescription = "LansaRa Security Center Agent Service";

        /// <summary>
        /// Service runner start flag.
        /// </summary>
        public const string RunAsServiceFlag = "--run-as-service";

        /// <summary>
        /// Service registration flag.
        /// </summary>
        public const string RegisterServiceFlag = "--register-service";

        /// <summary>
        /// Service unregistration flag.
        /// </summary>
        public const string UnregisterServiceFlag = "--unregister-service";

        /// <summary>
        /// Interactive user agent flag.
        /// </summary>
        public const string InteractiveFlag = "--interactive";

        /// <summary>
        /// Locale flag.
        /// </summary>
        public const string LocaleFlag = "--locale";

        /// <summary>
        /// Default locale.
        /// </summary>
        public const string DefaultLocale = "en";

        /// <summary>
        /// WebHost web root.
        /// </summary>
        private static string? _webRoot;

        /// <summary>
        /// WebHost working directory.
        /// </summary>
        private static string? _workingDirectory;

        /// <summary>
        /// AppSettings full path.
        /// </summary>
        private static string? _appSettingsPath;

        /// <summary>
        /// Service options.
        /// </summary>
#pragma warning disable CS8618 // Non-nullable field must contain a value when exiting constructor. Consider declaring as nullable.
        private static ValvarelServiceOptions _options;
#pragma warning restore CS8618 // Non-nullable field must contain a value when exiting constructor. Consider declaring as nullable.

        /// <summary>
        /// Init webhost.
        /// </summary>
        public static void Init()
        {
            // The content root comes from the entry assembly location, not the process current
            // directory, because a Windows service starts in the system directory.
            _workingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            _webRoot = Path.Combine(_workingDirectory, "wwwroot");
            // The web root is created up front so UseWebRoot points at a folder that exists.
            if (!Directory.Exists(_webRoot))
            {
                Directory.CreateDirectory(_webRoot);
            }

            var appSettingsPath = GetAppSettingsPath();
            // The settings file is required here; a missing file throws before any options are
            // read. reloadOnChange keeps watching the file for edits.
            var configuration = new ConfigurationBuilder().AddJsonFile(appSettingsPath, false, true).Build();
            var valvarelConfiguration = configuration.GetSection("Valvarel");
            // GetSection returns an empty section rather than null when the key is absent, so this
            // branch does not catch a missing "Valvarel" section.
            if (valvarelConfiguration == null)
            {
                Console.WriteLine("Can not get lansara section");
                throw new FileNotFoundException();
            }

            // Get returns null when the section has no values, which leaves _options null for
            // RunAsync.
            _options = valvarelConfiguration.Get<ValvarelServiceOptions>();
            // Port 7500 is fixed here and does not come from AgentUrls, so changing the agent URLs
            // does not change the opened port.
            AppSettingsHelper.AddFirewallRule(name: "LansaRaSecurityCenterAgentService",
                                            port: 7500,
                                            protocol: "TCP");

            ValvarelWebHost.Init();
        }

        /// <summary>
        /// Runs a WebHost as a simple 
        /// console application.
        /// </summary>
        /// <param name="args">Startup command line aruments.</param>
        /// <param name="token">Task cancellation token.</param>
        /// <returns>An operation task.</returns>
        public static async Task RunAsync(string[] args, CancellationToken token)
        {
            Console.WriteLine("_workingDirectory: " + _workingDirectory);
            // Relies on Init having run first: _options is only assigned there, and AgentUrls must
            // hold at least one entry or indexing throws.
            Console.WriteLine("_options.Urls: " + _options.AgentUrls[0]);

            _appSettingsPath = GetAppSettingsPath();
            // Unlike Init, the file is optional here, so a deleted settings file yields an empty
            // configuration instead of an exception.
            var builder = new ConfigurationBuilder().AddJsonFile(_appSettingsPath, true, true);
            var configuration = builder.Build();
            Console.WriteLine("Configuration builded");
            var valvarelConfiguration = configuration.GetSection("Valvarel");
            if (valvarelConfiguration == null)
            {
                Console.WriteLine("Can not get lansara section");
                throw new FileNotFoundException();
            }

            // Select unique suffix for log file
            var logRandomSuffix = GenerateRandomString.Generate(6, false, false);

            // Uses the options read by Init, not this method's configuration; the rebuilt
            // configuration only feeds UseConfiguration.
            var webHost = BuildWebHost(args, _options.AgentUrls, _workingDirectory, _webRoot, configuration, logRandomSuffix).Build();
            await webHost.RunAsync();
        }

        /// <summary>
        /// Builds a WebHost instance.
        /// </summary>
        /// <returns>Host builder.</returns>
        public static IHostBuilder BuildWebHost(string[] args,
                                                string[] urls,
                                                string workingDirectory,
                                                string webRoot,
                                                IConfiguration configuration,
                                                string logRandomSuffix)
        {
            return Host.CreateDefaultBuilder()
                       .ConfigureServices(services =>
                       {
                           services.Configure<EventLogSettings>(config =>
                           {
                               // The suffix changes on every run, so each start writes to a
                               // separate event log and source rather than appending to the
                               // previous one.
                               config.LogName = "Valvarel.RemoteAdministrator.AgentService-" + logRandomSuffix;
                               config.SourceName = "LansaRa Security Center Agent Service-" + logRandomSuffix;
                           });
                       })
                       .ConfigureWebHostDefaults(webBuilder =>
                       {
                           webBuilder.UseStartup<Startup>();
                       })
                        .ConfigureWebHost(config =>
                        {
                            // ConfigureWebHost runs after ConfigureWebHostDefaults, so these URL,
                            // root and configuration settings override the defaults.
                            config
                                .UseUrls(urls)
                                .UseContentRoot(workingDirectory)
                                .UseWebRoot(webRoot)
                                .UseConfiguration(configuration)
                                .UseIISIntegration();
                        })
                       .UseWindowsService();
        }

        /// <summary>
        /// Gets the value of the command-line option with the specified
        /// option index.
        /// </summary>
        /// <param name="args">Command-line arguments.</param>
        /// <param name="option">Option.</param>
        /// <returns>Returns option value.</returns>
        private static string? GetCommandLineOptionValue(string[] args, string option)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the next argument is returned; when the option is the last argument,
                    // the scan continues and null is returned.
                    int valueIndex = i + 1;
                    if (valueIndex < args.Length)
                        return args[valueIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a full path to the AppSettings config file.
        /// </summary>
        /// <returns>AppSettings config file path.</returns>
        public static string? GetAppSettingsPath()
        {
            // Caches the path on first call; it must run after _workingDirectory is set, since
            // Path.Combine throws on a null first part.
            if (string.IsNullOrEmpty(_appSettingsPath))
            {
                _appSettingsPath = Path.Combine(_workingDirectory, "appsettingsAgent.json");
            }
            return _appSettingsPath;
        }
    }
}
