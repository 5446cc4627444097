/*
 * Suspicious site categories numbered 1–4, with Other at 4 and 0 Undefined.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum SuspiciousWebSiteType
{
    Undefined = 0,
    Forgery = 1,
    Affected = 2,
    Phishing = 3,
    Other = 4,
}
