// Stand-in for the Windows helper that starts a program in the signed-in user's session (a
// service runs in session 0 and needs the user's token for that). Here the program is started
// directly as the current user, without waiting for it; a program that is not there throws, as
// the Windows helper's failed start did.
using System.Diagnostics;

namespace Valvarel.RemoteAdministrator
{
    public static class Win32
    {
        public static void StartProcessAsCurrentUser(string appPath, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(appPath, arguments) { UseShellExecute = false });
        }
    }
}
