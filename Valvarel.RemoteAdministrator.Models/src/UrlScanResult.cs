/*
 * Eight URL scan outcomes numbered 1–8, with Clean at 1, Whitelisted at 2 and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public enum UrlScanResult
    {
        Undefined = 0,
        Clean = 1,
        Whitelisted = 2,
        Malware = 3,
        Phishing = 4,
        Scanner = 5,
        Spam = 6,
        Botnet = 7,
        Suspicious = 8,
    }
}
