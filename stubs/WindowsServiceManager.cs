// Stand-in for the Windows service control manager library (Win32ServiceManager and its types, as
// both programs' Program classes call them to register and unregister their Windows service). No
// registry serves that library here and this machine has no service control manager, so each call
// reports that service registration is unsupported; run the program directly instead (for
// example under a systemd unit).
using System;

namespace Valvarel.RemoteAdministrator.Platform.Windows.Service
{
    /// <summary>
    /// How the service control manager reacts when the service fails to start.
    /// </summary>
    public enum ErrorSeverity
    {
        Ignore = 0,
        Normal = 1,
        Severe = 2,
        Crititcal = 3
    }

    /// <summary>
    /// The account a service runs under.
    /// </summary>
    public sealed class Win32ServiceCredentials
    {
        public static readonly Win32ServiceCredentials LocalSystem = new Win32ServiceCredentials(null, null);

        public Win32ServiceCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
    }

    /// <summary>
    /// Registers and removes Windows services; unsupported on this machine.
    /// </summary>
    public class Win32ServiceManager
    {
        public void CreateOrUpdateService(string serviceName, string displayName, string description, string binaryPath,
            Win32ServiceCredentials credentials, bool autoStart = false, bool startImmediately = false,
            ErrorSeverity errorSeverity = ErrorSeverity.Normal)
        {
            throw Unsupported(serviceName);
        }

        public void DeleteService(string serviceName)
        {
            throw Unsupported(serviceName);
        }

        private static PlatformNotSupportedException Unsupported(string serviceName) =>
            new PlatformNotSupportedException(
                $"Service \"{serviceName}\" can't be registered or unregistered: there is no Windows service manager on this machine. Run the program directly instead.");
    }
}
