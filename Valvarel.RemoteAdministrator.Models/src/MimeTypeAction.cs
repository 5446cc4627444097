/*
 * File actions numbered 1–5 explicitly, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum MimeTypeAction
{
    Undefined = 0,
    CopyToComputer = 1,
    CopyFromComputer = 2,
    OpenFromTvdo = 3,
    CreationByFilePath = 4,
    CopyByFilePath = 5
}
