/*
 * Keeps the Windows build numbers for Windows 11, Server 2019 and Server 2022.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class BuildNumberList
    {
        public static int Windows11 = 22000;
        public static int WindowsServer2019 = 17763;
        public static int WindowsServer2022 = 20348;
    }
}
