/*
 * Detection signature kinds numbered 1–9, with 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum SignatureType
{
    Undefined = 0,
    Heuristics = 1,
    FileHash = 2,
    PESectionHash = 3,
    Pattern = 4,
    UrlHash = 5,
    Yara = 6,
    AI = 7,
    Cloud = 8,
    RootKit = 9,
}
