/*
 * Twelve list kinds numbered 1–12, with 0 Undefined; file, URL and external media each have a
 * blacklist and a whitelist member, and Firewall takes the last number.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum ItemListType
{
    Undefined = 0,
    FileBlacklist = 1,
    FileWhitelist = 2,
    UrlBlacklist = 3,
    UrlWhitelist = 4,
    WindowsProcessBlacklist = 5,
    LinuxProcessBlacklist = 6,
    ExternalMediaWhitelist = 7,
    ExternalMediaBlacklist = 8,
    MediaTypes = 9,
    MimeTypes = 10,
    CertificateWhitelist = 11,
    Firewall = 12,
}
