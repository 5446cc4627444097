/*
 * Stops running processes through taskkill.exe. One method ends every process that shares this
 * program's executable name. The other ends the agent service executable that sits beside the
 * entry assembly. Nothing is started again by this code; it only terminates.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static class ValvarelServiceHelper
    {
        public static void RestartService()
        {
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            if (File.Exists(exePath))
            {
                var fi = new FileInfo(exePath);
                // /im matches by image name, so this force-kills every process with that file
                // name, the calling process included; once the caller itself is gone, the wait
                // below does not return to it.
                ProcessStartInfo startInfo = new("taskkill.exe", "/f /im " + fi.Name);
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = System.Environment.SystemDirectory;
                var taskkill = Process.Start(startInfo);
                taskkill.WaitForExit();
            }
        }

        public static void RestartAgentService()
        {
            string agentServicePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Valvarel.RemoteAdministrator.AgentService.exe");

            if (File.Exists(agentServicePath))
            {
                // Processes are compared by full executable path, case-insensitively. Reading
                // MainModule throws for processes this account cannot inspect, and the empty catch
                // skips those.
                var processes = Process.GetProcesses();
                if (processes != null)
                {
                    foreach (var process in processes)
                    {
                        try
                        {
                            string processPath = process.MainModule.FileName;
                            if (processPath.Equals(agentServicePath, System.StringComparison.OrdinalIgnoreCase))
                            {
                                FileInfo fi = new FileInfo(processPath);

                                ProcessStartInfo startInfo = new("taskkill.exe", $"/f /pid {process.Id}");
                                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo.UseShellExecute = true;
                                startInfo.WorkingDirectory = System.Environment.SystemDirectory;
                                var taskkill = Process.Start(startInfo);
                                taskkill.WaitForExit();
                                // Only the first matching agent process is killed, by its Id, and
                                // the scan stops there.
                                break;
                            }
                        }
                        catch (System.Exception)
                        {

                        }
                    }
                }
            }
        }
    }
}
