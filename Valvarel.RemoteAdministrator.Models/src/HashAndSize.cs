/*
 * Holds a file's name, its hash as a string and its size as a long.
 */
namespace Valvarel.RemoteAdministrator.Models;

public class HashAndSize
{
    public string FileName { get; set; }

    public string FileHash { get; set; }

    public long FileSize { get; set; }
}
