using Valvarel.RemoteAdministrator.AgentService.Core;
using Valvarel.RemoteAdministrator.Platform.Windows.Service;
using Microsoft.AspNetCore.Hosting;
using System.Text.RegularExpressions;

namespace Valvarel.RemoteAdministrator.AgentService;

public class Program
{

    #region Public methods
    public static async Task Main(string[] args)
    {
        try
        {
            // Only the first matching flag counts, in this order; with no flag the host runs
            // interactively.
            if (args.Contains("--run-as-service"))
            {
                // Initialisation runs only on the paths that host the web server, not when
                // registering or unregistering.
                ValvarelWebHostStartup.Init();
                await RunAsService(args);
            }
            else if (args.Contains("--register-service"))
            {
                RegisterService();
            }
            else if (args.Contains("--unregister-service"))
            {
                UnregisterService();
            }
            else
            {
                ValvarelWebHostStartup.Init();
                await RunInteractive(args);
            }
        }
        catch (Exception ex)
        {
            // Failures are written to the console only and the process still exits normally.
            Console.WriteLine("An error ocurred:");
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
        }
    }
    #endregion

    #region Private methods
    private static async Task RunAsService(string[] args)
    {
        await ValvarelWebHostStartup.RunAsync(args, CancellationToken.None);
    }

    //Note: Requires administrator privileges.
    private static void RegisterService()
    {
        // The service command line is rebuilt from the current arguments minus
        // "--register-service", each quoted, plus "--run-as-service" so the service starts on the
        // service branch of Main.
        var arguments = Environment.GetCommandLineArgs().Where(arg => arg != "--register-service").Select(EscapeCommandLineArgument).Append("--run-as-service");

        var fileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        // When launched through dotnet.exe the first argument is the assembly path and must stay;
        // for a native executable the first argument is the executable itself and is dropped
        // because fileName already supplies it.
        if (!fileName.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            arguments = arguments.Skip(1);

        var imagePath = fileName + " " + string.Join(" ", arguments);

        var serviceManager = new Win32ServiceManager();
        // Runs as LocalSystem with automatic start and starts at once; calling it again updates
        // the existing service with the same name.
        serviceManager.CreateOrUpdateService(
            "Valvarel.RemoteAdministrator.AgentService",
           "LansaRa Security Center Agent Service",
           "LansaRa Security Center Agent Service",
            imagePath,
            Win32ServiceCredentials.LocalSystem,
            autoStart: true,
            startImmediately: true,
            errorSeverity: ErrorSeverity.Normal);

        Console.WriteLine($"Successfully registered and started service \"{"LansaRa Security Center Agent Service"}\" (\"{"LansaRa Security Center Agent Service"}\")");
    }

    //Note: Requires administrator privileges.
    private static void UnregisterService()
    {
        var serviceManager = new Win32ServiceManager();
        serviceManager.DeleteService(
            "Valvarel.RemoteAdministrator.AgentService");

        Console.WriteLine($"Successfully unregistered service \"{"LansaRa Security Center Agent Service"}\" (\"{"LansaRa Security Center Agent Service"}\")");
    }

    private static async Task RunInteractive(string[] args)
    {
        Console.WriteLine("Successfully get c-protwebhost");
        await ValvarelWebHostStartup.RunAsync(args, CancellationToken.None);
    }

    private static void DisplayHelp()
    {
        Console.WriteLine($"LansaRa Security Center Agent Service");
        Console.WriteLine();
        Console.WriteLine("Available command-line arguments:");
        Console.WriteLine($"  {"--register-service",-20} Registers and starts {"LansaRa Security Center Agent Service"} as a Windows service.");
        Console.WriteLine($"  {"--unregister-service",-20} Unregisters service created by --register.");
        Console.WriteLine($"  {"--interactive",-20} Runs {"LansaRa Security Center Agent Service"} in interactive mode.");
        Console.WriteLine($"  {"--locale",-20} Selects locale for web console interface.");
    }

    //Note: https://stackoverflow.com/questions/5510343/escape-command-line-arguments-in-c-sharp
    private static string EscapeCommandLineArgument(string arg)
    {
        // Escape all backslashes and double quotes
        string escapedArg = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");

        // Surround the argument with double quotes and add trailing backslashes
        escapedArg = "\"" + Regex.Replace(escapedArg, @"(\\+)$", @"$1$1") + "\"";

        return escapedArg;
    }
    #endregion

}
