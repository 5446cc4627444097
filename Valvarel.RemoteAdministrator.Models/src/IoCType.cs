/*
 * Entry kinds (two hash types, URL, file path and two process kinds), numbered 1–6, with 0
 * Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum IoCType
{
    Undefined = 0,
    MD5 = 1,
    Sha256 = 2,
    Url = 3,
    FilePath = 4,
    WindowsProcess = 5,
    LinuxProcess = 6,
}
