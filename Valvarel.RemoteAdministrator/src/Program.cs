using Valvarel.RemoteAdministrator.Core;
using Valvarel.RemoteAdministrator.Platform.Windows.Service;
using System.Text.RegularExpressions;

namespace Valvarel.RemoteAdministrator;

public class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            // --run-as-service comes before the other flags, then register, then unregister; with
            // no flag the host runs interactively. Init runs only on the paths that host the web
            // server.
            if (args.Contains(ValvarelWebHostStartup.RegisterServiceFlag) && !args.Contains(ValvarelWebHostStartup.RunAsServiceFlag))
            {
                RegisterService();
            }
            else if (args.Contains(ValvarelWebHostStartup.UnregisterServiceFlag) && !args.Contains(ValvarelWebHostStartup.RunAsServiceFlag))
            {
                UnregisterService();
            }
            else
            {
                ValvarelWebHostStartup.Init();
                await ValvarelWebHostStartup.RunAsync(args, CancellationToken.None);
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

    //Note: Requires administrator privileges.
    private static void RegisterService()
    {
        // The service command line is the current one minus the flag, each argument quoted, plus
        // the flag that starts the service branch of Main.
        var arguments = Environment.GetCommandLineArgs().Where(arg => arg != ValvarelWebHostStartup.RegisterServiceFlag).Select(EscapeCommandLineArgument).Append(ValvarelWebHostStartup.RunAsServiceFlag);

        var fileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        // Through dotnet.exe the first argument is the assembly path and stays; for a native
        // executable it is the executable itself, which fileName already supplies.
        if (!fileName.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            arguments = arguments.Skip(1);

        new Win32ServiceManager().CreateOrUpdateService(
            ValvarelWebHostStartup.ServiceName,
            ValvarelWebHostStartup.ServiceDisplayName,
            ValvarelWebHostStartup.ServiceDescription,
            fileName + " " + string.Join(" ", arguments),
            Win32ServiceCredentials.LocalSystem,
            autoStart: true,
            startImmediately: true,
            errorSeverity: ErrorSeverity.Normal);

        Console.WriteLine($"Successfully registered and started service \"{ValvarelWebHostStartup.ServiceDisplayName}\" (\"{ValvarelWebHostStartup.ServiceDescription}\")");
    }

    //Note: Requires administrator privileges.
    private static void UnregisterService()
    {
        new Win32ServiceManager().DeleteService(ValvarelWebHostStartup.ServiceName);

        Console.WriteLine($"Successfully unregistered service \"{ValvarelWebHostStartup.ServiceDisplayName}\" (\"{ValvarelWebHostStartup.ServiceDescription}\")");
    }

    //Note: https://stackoverflow.com/questions/5510343/escape-command-line-arguments-in-c-sharp
    private static string EscapeCommandLineArgument(string arg)
    {
        // Escape all backslashes and double quotes
        string escapedArg = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");

        // Surround the argument with double quotes and add trailing backslashes
        return "\"" + Regex.Replace(escapedArg, @"(\\+)$", @"$1$1") + "\"";
    }
}
